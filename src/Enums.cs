/*
 * Enumerations for ad states, impression sources, video layouts and qualities; quality names
 * double as JSON keys.
 */
namespace BellaVan {
	public enum AdState { Idle, Loading, Ready, Showing, Completed, Failed }

	public enum AdImpressionType { Direct, BellavanAdNetwork, Passback, Unsupported }

	public enum RenderingType { Video2D, Video360 }

	public enum VideoQualityType { Quality480P, Quality720P, Quality1080P }
}

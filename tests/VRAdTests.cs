using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BellaVan;
using UnityEngine;
using Xunit;

// Drives VRAd as a game does, through the stand-in engine's frame loop and ad server. The engine
// is static, so all tests stay in this one class, which xunit runs one test at a time.
public class VRAdTests {
	/// <summary>
	/// A static initializer runs once, so all tests share one server and its growing request log.
	/// </summary>
	static AdServer server = StartServer();
	List<AdState> states = new List<AdState>();
	int unloaded;

	static AdServer StartServer() {
		AdServer adServer = new AdServer();
		adServer.Start();
		VRAdInternal.serverUrl = adServer.Url;
		return adServer;
	}

	public VRAdTests() {
		// A new, empty temporary folder for each test, so no test finds a video cached by another.
		Application.temporaryCachePath = Directory.CreateTempSubdirectory().FullName;
		Application.platform = RuntimePlatform.LinuxPlayer;
		Screen.width = 1920;
		Screen.height = 1080;
		// Put back before each test because tests change these statics, and the orientation test
		// expects Portrait after closing.
		Screen.orientation = ScreenOrientation.Portrait;
	}

	VRAd Load(int adSpaceId) {
		VRAd ad = new VRAd(adSpaceId);
		ad.AdStatusChanged += delegate() { states.Add(ad.adState); };
		ad.OnUnloaded += delegate() { unloaded++; };
		ad.LoadAd();
		// Returns after loading stops or after 100 frames, so callers check the state themselves.
		Run(delegate() { return !ad.IsLoading(); });
		return ad;
	}

	static void Run(Func<bool> until) {
		for (int frame = 0; frame < 100 && !until(); frame++) {
			Host.RunFrame();
		}
	}

	static void Frames(int count) {
		for (int frame = 0; frame < count; frame++) {
			Host.RunFrame();
		}
	}

	static List<string> RequestsSince(int mark) {
		// Copies the log from the mark to its current end, for example entries 14 to 17 when the
		// mark is 14 and the count is 18.
		return server.Requests.GetRange(mark, server.Requests.Count - mark);
	}

	static string CacheFolder() {
		return Path.Combine(Application.temporaryCachePath, "BellaVan");
	}

	static object Field(object owner, string name) {
		// Reads private instance fields through reflection, so renaming such a field breaks the
		// tests that use it.
		return owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
	}

	[Fact]
	public void LoadReadiesTheAdWithItsVideoCached() {
		Load(1);
		Assert.Equal(new AdState[] { AdState.Loading, AdState.Ready }, states);
		// Exactly one file in the new cache folder: the ad's video.
		Assert.Single(Directory.GetFiles(CacheFolder()));
	}

	[Fact]
	public void ShowPlaysToTheEndAndShowsTheEndCard() {
		VRAd ad = Load(1);
		bool videoEnded = false;
		ad.OnVideoEnd += delegate() { videoEnded = true; };
		ad.Show();
		Run(ad.IsCompleted);
		Assert.Equal(new AdState[] { AdState.Loading, AdState.Ready, AdState.Showing, AdState.Completed }, states);
		Assert.True(videoEnded);
		// Reaches the player's private TextMesh to see the end card text; the expected text is the
		// notification text and the CTA text joined by a newline.
		TextMesh endCardText = (TextMesh)Field(Field(ad, "bellavanVRPlayerController"), "endCardText");
		Assert.Equal("Thanks for watching\nLearn more", endCardText.text);
	}

	[Fact]
	public void VastAdTracksTheImpressionThenEachQuartileOnce() {
		int mark = server.Requests.Count;
		VRAd ad = Load(2);
		ad.Show();
		Run(ad.IsCompleted);
		// Keeps only /track requests; the expected order is the impression first, then each
		// quartile and completion exactly once.
		List<string> tracked = RequestsSince(mark).FindAll(delegate(string request) { return request.StartsWith("/track"); });
		Assert.Equal(new string[] {
			"/track?event=impression&adSpaceId=2&type=Bellavan&source=partner", "/track?event=firstQuartile",
			"/track?event=midpoint", "/track?event=thirdQuartile", "/track?event=complete" }, tracked);
	}

	[Theory]
	[InlineData(false)]
	[InlineData(true)]
	public void ClosingAfterTheEndUnloadsOnceAndRestoresTheOrientation(bool tapCallToAction) {
		VRAd ad = Load(1);
		ad.Show();
		Run(ad.IsCompleted);
		if (tapCallToAction) {
			Host.Tap();
		} else {
			Host.Press(KeyCode.Escape);
		}
		// One frame is enough, since Host clears the key and the tap at the end of each frame.
		Host.RunFrame();
		Assert.Equal(1, unloaded);
		// Portrait is the orientation the constructor set before Show.
		Assert.Equal(ScreenOrientation.Portrait, Screen.orientation);
	}

	[Fact]
	public void AdContentReadsTheAdNetworkJson() {
		AdContent full = new AdContent("{\"type\": \"bellavan\", \"media\": {\"url\": \"u\", \"contentId\": 7, \"source\": \"s\"},"
			+ " \"backupAdId\": 11, \"skippable\": true, \"backupAdSkippable\": true, \"skipTime\": 2, \"backupAdSkipTime\": 3,"
			+ " \"endCard\": {\"img\": \"i\", \"notificationText\": \"n\", \"cta\": {\"text\": \"t\", \"action\": \"a\"}}, \"backupAdEndCard\": {}}");
		Assert.Equal(AdImpressionType.BellavanAdNetwork, full.type);
		Assert.Equal("u 7 s", full.media.url + " " + full.media.contentId + " " + full.media.source);
		Assert.Equal("11 True True 2 3", full.backupAdId + " " + full.skippable + " " + full.backupAdSkippable + " " + full.skipTime + " " + full.backupAdSkipTime);
		Assert.Equal("i n t a", full.endCard.img + " " + full.endCard.notificationText + " " + full.endCard.cta.text + " " + full.endCard.cta.action);
		Assert.NotNull(full.backupAdEndCard);

		AdContent empty = new AdContent("{\"type\": \"other\"}");
		Assert.Equal(AdImpressionType.Unsupported, empty.type);
		// Missing fields read as defaults: contentId 0, skippable False, skipTime 0 and a null
		// URL.
		Assert.Equal("0 False 0 null", empty.media.contentId + " " + empty.skippable + " " + empty.skipTime + " " + (empty.media.url ?? "null"));
		Assert.Null(empty.endCard);
		Assert.Null(empty.backupAdEndCard);
	}

	[Fact]
	public void NewAdPrunesCachedFilesUnusedForAWeek() {
		Directory.CreateDirectory(CacheFolder());
		string old = Path.Combine(CacheFolder(), "old.mp4");
		string fresh = Path.Combine(CacheFolder(), "fresh.mp4");
		File.WriteAllText(old, "");
		File.WriteAllText(fresh, "");
		// Eight days is past the seven-day limit, while fresh keeps its current write time.
		File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-8));
		new VRAd(1);
		// Prune handles one file per step, so three frames cover both files.
		Frames(3);
		Assert.False(File.Exists(old));
		Assert.True(File.Exists(fresh));
	}

	[Fact]
	public void FailedVastTagFallsBackToTheBackupAdAndItsSkipTime() {
		int mark = server.Requests.Count;
		VRAd ad = Load(3);
		Assert.Contains("/videos/backup.mp4", RequestsSince(mark));
		ad.Show();
		// Five frames of 0.1 s leave playback short of the backup ad's skip time, so the test
		// expects Escape to do nothing.
		Frames(5);
		Host.Press(KeyCode.Escape);
		Host.RunFrame();
		Assert.Equal(0, unloaded);
		// Ten more frames carry playback past the skip time, so the second Escape must unload.
		Frames(10);
		Host.Press(KeyCode.Escape);
		Host.RunFrame();
		Assert.Equal(1, unloaded);
	}

	[Theory]
	[InlineData(RuntimePlatform.Android, "/videos/ad-1080.mp4")]
	[InlineData(RuntimePlatform.LinuxPlayer, "/videos/ad-720.mp4")]
	public void VideoQualityFollowsTheScreenAndPlatform(RuntimePlatform platform, string video) {
		Application.platform = platform;
		Screen.width = 1280;
		// A 1280 by 800 screen, where Android is expected to pick the 1080p file and Linux the
		// 720p one.
		Screen.height = 800;
		int mark = server.Requests.Count;
		Load(1);
		Assert.Contains(video, RequestsSince(mark));
	}

	[Fact]
	public void FailuresEndInFailed() {
		// Ad space 5 is expected to fail while loading.
		Assert.True(Load(5).IsFailed());
		VRAd ad = Load(1);
		// Deleting the cached video makes the stub player's Prepare fail to read the file, so it
		// raises errorReceived during Show.
		foreach (string file in Directory.GetFiles(CacheFolder())) {
			File.Delete(file);
		}
		ad.Show();
		Run(ad.IsFailed);
		// One more frame, after which the ad must still be Failed and must have unloaded exactly
		// once.
		Host.RunFrame();
		Assert.True(ad.IsFailed());
		Assert.Equal(1, unloaded);
	}

	[Fact]
	public void SecondLoadTakesTheVideoFromTheCache() {
		VRAd ad = Load(1);
		int mark = server.Requests.Count;
		ad.LoadAd();
		Run(delegate() { return !ad.IsLoading(); });
		Assert.True(ad.IsReady());
		// The second load may query the server again but must not fetch a video.
		Assert.DoesNotContain(RequestsSince(mark), delegate(string request) { return request.StartsWith("/videos/"); });
	}

	[Fact]
	public void UnknownAdSpaceStaysLoading() {
		// After the 100-frame cap in Load, the ad must still report loading.
		Assert.True(Load(9).IsLoading());
	}
}

using System;
using UnityEngine;
using BellaVan;

// Plays the host's (Unity's) part for one ad space: the stand-in ad server, then frame by frame
// as a game would: load, wait until ready, show, press back.
class Program {
	static void Main(string[] args) {
		AdServer server = new AdServer();
		server.Start();
		VRAdInternal.serverUrl = server.Url;

		VRAd ad = new VRAd(int.Parse(args[0]));
		ad.AdStatusChanged += delegate() { Console.WriteLine("State: " + ad.adState); };
		ad.OnVideoEnd += delegate() { Console.WriteLine("OnVideoEnd"); };
		ad.OnUnloaded += delegate() { Console.WriteLine("OnUnloaded"); };
		ad.LoadAd();
		for (int frame = 0; frame < 100 && ad.IsLoading(); frame++) {
			Host.RunFrame();
		}
		if (ad.IsReady()) {
			ad.Show();
			for (int frame = 0; frame < 1000 && !ad.IsCompleted() && !ad.IsFailed(); frame++) {
				Host.RunFrame();
			}
			Host.Press(KeyCode.Escape);
			Host.RunFrame();
		} else {
			Console.WriteLine("Not ready after the loading frames: " + ad.adState);
		}

		Console.WriteLine("The server saw:");
		foreach (string request in server.Requests) {
			Console.WriteLine("  " + request);
		}
		server.Stop();
	}
}

/*
 * Checks EasyVCMain on its own, each test on an empty scene reset by the Scene base class. It
 * covers the output length at every pair of four rates and the F0 that PitchMul, PitchAdd and
 * Alpha give a 150 Hz sawtooth. It also covers refusal of unsupported rates and block-by-block
 * conversion through SetFrame and GetResult. The last test covers initialization through an
 * "EasyVC Init" object's coroutine when the streaming assets path is a URL.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using Xunit;

namespace EasyVC.Tests {
  public class MainTests : Scene {
    [Fact]
    public void ExecAll_KeepsTheLengthAtEachRatePair() {
      int[] rates = { 16000, 24000, 44100, 48000 };
      foreach (int input in rates) {
        foreach (int output in rates) {
          using (var vc = new EasyVCMain(input, output)) {
            // 0.2 s of input must come out as 0.2 s at the output rate within 1%; for example,
            // 16000 to 48000 expects 9504 to 9696 samples.
            Assert.InRange(vc.ExecAll(Saw(input, 0.2)).Length, 0.2 * output * 0.99, 0.2 * output * 1.01);
          }
        }
      }
    }

    [Fact]
    public void ExecAll_MovesThePitchAsPitchMulPitchAddAndAlphaSay() {
      using (var vc = new EasyVCMain(44100, 44100)) {
        var same = vc.ExecAll(Saw(44100, 0.5));
        // Unchanged settings keep the sawtooth's 150 Hz within about 5%.
        Assert.InRange(F0(same, 44100), 142, 158);
        vc.PitchMul = 2;
        Assert.InRange(F0(vc.ExecAll(Saw(44100, 0.5)), 44100), 285, 315);
        // The expected ranges fit F0 × PitchMul + PitchAdd: 150 × 2 = 300 above, and 150 × 0 + 200
        // = 200 here.
        vc.PitchMul = 0;
        vc.PitchAdd = 200;
        Assert.InRange(F0(vc.ExecAll(Saw(44100, 0.5)), 44100), 190, 210);
        vc.PitchMul = 1;
        vc.PitchAdd = 0;
        vc.Alpha = 0.8;
        // Counts sign changes between neighbouring samples; Alpha 0.8 must raise them by more than
        // half over the unchanged output.
        Func<float[], int> crossings = x => x.Zip(x.Skip(1), (a, b) => a * b < 0 ? 1 : 0).Sum();
        Assert.True(crossings(vc.ExecAll(Saw(44100, 0.5))) > 1.5 * crossings(same));
      }
    }

    [Fact]
    public void Init_RefusesUnsupportedRates_AndExecAllWaitsForIt() {
      var vc = new EasyVCMain();
      // ExecAll before Init logs "not finished" and gives null.
      Assert.Contains("not finished", Errors(() => Assert.Null(vc.ExecAll(new float[480]))));
      Assert.Contains("(22050) is not supported", Errors(() => vc.Init(22050, 24000)));
      Assert.Contains("(22050) is not supported", Errors(() => vc.Init(24000, 22050)));
      Assert.False(vc.InitIsFinished);
    }

    [Fact]
    public void SetFrame_GivesConvertedBlocksBack_AndHearsAPitchChange() {
      using (var vc = new EasyVCMain(48000, 48000)) {
        Func<float[]> run = () => {
          var saw = Saw(48000, 1);
          var heard = new List<float>();
          // Feeds 480-sample blocks, 10 ms at 48000 Hz, and counts a null GetResult as no samples.
          // More than half of the 1 s must come back.
          for (int i = 0; i < saw.Length; i += 480) {
            vc.SetFrame(saw[i..(i + 480)]);
            Thread.Sleep(5);
            heard.AddRange(vc.GetResult(480) ?? new float[0]);
          }
          return heard.ToArray();
        };
        var first = run();
        Assert.True(first.Length > 24000);
        Assert.InRange(F0(first, 48000), 142, 158);
        vc.PitchMul = 2;
        Assert.InRange(F0(run(), 48000), 285, 315);
      }
    }

    [Fact]
    public void Init_FetchesTheCoefficientFilesThroughACoroutine_WhenStreamingAssetsSitInAnArchive() {
      var assets = Application.streamingAssetsPath;
      Application.streamingAssetsPath = new Uri(assets).AbsoluteUri;
      try {
        using (var vc = new EasyVCMain(44100, 16000)) {
          Assert.Contains(Engine.Scene, g => g.name == "EasyVC Init");
          for (int i = 0; i < 10 && !vc.InitIsFinished; i++) {
            Engine.Frame();
          }
          Assert.True(vc.InitIsFinished);
          Assert.DoesNotContain(Engine.Scene, g => g.name == "EasyVC Init");
          Assert.Empty(Directory.GetFiles(Application.temporaryCachePath + "/EasyVC"));
          Assert.InRange(vc.ExecAll(Saw(44100, 0.2)).Length, 3150, 3250);
        }
      } finally {
        Application.streamingAssetsPath = assets;
      }
    }
  }
}

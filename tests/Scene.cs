using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EasyVC.Tests {
  /// <summary>Each test starts on an empty scene; helpers make voiced sound and read its F0.</summary>
  public class Scene : IDisposable {
    public Scene() {
      Engine.Reset();
    }

    public void Dispose() {
      Engine.Reset();
    }

    /// <summary>A 150 Hz sawtooth.</summary>
    public static float[] Saw(int rate, double seconds) {
      return Enumerable.Range(0, (int)(rate * seconds)).Select(i => (float)(0.6 * (i * 150.0 / rate % 1) - 0.3)).ToArray();
    }

    /// <summary>A folder of sawtooth WAV files, the microphones mic0, mic1, ... at these rates.</summary>
    public static string Mics(params int[] rates) {
      var folder = Directory.CreateTempSubdirectory("mics").FullName;
      for (int i = 0; i < rates.Length; i++) {
        Engine.SaveWav(Path.Combine(folder, "mic" + i + ".wav"), Saw(rates[i], 2), rates[i], 1);
      }
      return folder;
    }

    /// <summary>F0 of 1024 samples from the middle: the shortest lag whose correlation is near the best.</summary>
    public static double F0(float[] x, int rate, int step = 1) {
      var frame = Enumerable.Range(0, 1024).Select(i => (double)x[(x.Length / step / 2 + i) * step]).ToArray();
      var r = new double[rate / 60 + 2];
      for (int lag = rate / 500; lag <= rate / 60; lag++) {
        var a = frame.Take(1024 - lag).ToArray();
        var b = frame.Skip(lag).ToArray();
        r[lag] = a.Zip(b, (p, q) => p * q).Sum() / Math.Sqrt(a.Sum(p => p * p) * b.Sum(q => q * q) + 1e-12);
      }
      int best = Array.IndexOf(r, r.Max());
      return (double)rate / Enumerable.Range(rate / 500, best).First(lag => r[lag] >= 0.9 * r[best] && r[lag] >= r[lag - 1] && r[lag] >= r[lag + 1]);
    }

    /// <summary>What Debug.LogError wrote while the action ran.</summary>
    public static string Errors(Action action) {
      var errors = new StringWriter();
      var stderr = Console.Error;
      Console.SetError(errors);
      try {
        action();
      } finally {
        Console.SetError(stderr);
      }
      return errors.ToString();
    }

    public static void Frames(int count) {
      for (int i = 0; i < count; i++) {
        Engine.Frame();
      }
    }
  }
}

// Stand-in for Photon Voice, which can't be had here: only the members EasyVCPhotonVoice calls, in
// Photon Voice's namespaces and shapes. Its Recorder sends nothing: it keeps what it would transmit.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Photon.Voice {
  public interface IAudioDesc {
    int SamplingRate { get; }
    int Channels { get; }
    string Error { get; }
  }

  /// <summary>Hands out buffers for a pusher; the stand-in hands none, and pushers allocate their own.</summary>
  public interface ObjectFactory<TType, TInfo> {
  }

  public interface IAudioPusher<T> : IAudioDesc {
    void SetCallback(Action<T[]> callback, ObjectFactory<T[], int> bufferFactory);
  }
}

namespace Photon.Voice.Unity {
  public class Recorder : MonoBehaviour {
    public enum InputSourceType {
      Microphone,
      AudioClip,
      Factory,
    }

    public InputSourceType SourceType { get; set; }
    public Func<IAudioDesc> InputFactory { get; set; }
    /// <summary>Not Photon's: what was transmitted, as the pusher gave it.</summary>
    public readonly List<float> Transmitted = new List<float>();

    public void RestartRecording() {
      if (SourceType == InputSourceType.Factory && InputFactory() is IAudioPusher<float> pusher) {
        pusher.SetCallback(Transmitted.AddRange, null);
      }
    }
  }
}

// Stand-in for Dissonance, which can't be had here: only the members EasyVCDissonance and the
// example call, in Dissonance's namespaces and shapes. DissonanceComms sends nothing: it keeps what
// it would transmit.
using System;
using System.Collections.Generic;
using Dissonance.Audio.Capture;
using NAudio.Wave;
using UnityEngine;

namespace Dissonance.Audio.Capture {
  public interface IMicrophoneSubscriber {
    void ReceiveMicrophoneData(ArraySegment<float> buffer, WaveFormat format);
  }

  public interface IMicrophoneCapture {
    bool IsRecording { get; }
    string Device { get; }
    TimeSpan Latency { get; }
    WaveFormat StartCapture(string name);
    void StopCapture();
    void Subscribe(IMicrophoneSubscriber listener);
    bool Unsubscribe(IMicrophoneSubscriber listener);
    /// <summary>True when the microphone needs a reset.</summary>
    bool UpdateSubscribers();
  }
}

namespace Dissonance {
  public class DissonanceComms : MonoBehaviour, IMicrophoneSubscriber {
    /// <summary>Not Dissonance's: what was transmitted, and its format.</summary>
    public readonly List<float> Transmitted = new List<float>();
    public WaveFormat TransmittedFormat { get; private set; }
    private IMicrophoneCapture capture_;

    private void Start() {
      capture_ = GetComponent<IMicrophoneCapture>();
      if (capture_ != null && capture_.StartCapture(null) != null) {
        capture_.Subscribe(this);
      }
    }

    private void Update() {
      if (capture_ != null && capture_.IsRecording && capture_.UpdateSubscribers()) {
        capture_.StopCapture();
        capture_.StartCapture(null);
      }
    }

    public void ReceiveMicrophoneData(ArraySegment<float> buffer, WaveFormat format) {
      Transmitted.AddRange(buffer);
      TransmittedFormat = format;
    }
  }
}

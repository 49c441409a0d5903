using System;
using System.Collections.Generic;
using System.Linq;
using Dissonance.Audio.Capture;
using NAudio.Wave;
using UnityEngine;

namespace EasyVC {
  /// <summary>
  /// Voice conversion component with DissonanceVoip
  /// </summary>
  public class EasyVCDissonance : MonoBehaviour, IMicrophoneCapture {
    ///<summary>Higher this value, the pitch is higher. Default: 1</summary>
    [Range(0f, 8f)]
    public float PitchMul = 1f;
    ///<summary>Higher this value, the pitch is higher by a fixed amount. Default: 0</summary>
    [Range(-100f, 400f)]
    public float PitchAdd = 0;
    ///<summary>Higher this value, the pitch is higher by a percentage. Default: 0.466</summary>
    [Range(0f, 1f)]
    public float Alpha = 0.466f;

    /// <summary>
    /// Assigned by StartCapture; Update and OnDestroy skip it while it stays null.
    /// </summary>
    private EasyVCMain easyVCMain_ = null;
    private AudioClip micClip_ = null;
    private int micPosition_ = 0;
    private readonly List<IMicrophoneSubscriber> subscribers_ = new List<IMicrophoneSubscriber>();
    private readonly WaveFormat format_ = WaveFormat.CreateIeeeFloatWaveFormat(48000, 1);

    public bool IsRecording { get { return micClip_ != null; } }
    public string Device { get; private set; }
    public TimeSpan Latency { get { return TimeSpan.Zero; } }

    private void Start() {
    }

    /// <summary>
    /// Dissonance starts the mic through this component: the mic and the converter run at 48000 Hz.
    /// </summary>
    public WaveFormat StartCapture(string name) {
      if (Microphone.devices.Length == 0 || (name != null && !Microphone.devices.Contains(name))) {
        return null;
      }
      Device = name;
      micClip_ = Microphone.Start(name, true, 10, 48000);
      micPosition_ = 0;
      easyVCMain_ = new EasyVCMain(48000, 48000);
      return format_;
    }

    public void StopCapture() {
      Microphone.End(Device);
      micClip_ = null;
      easyVCMain_.Dispose();
      easyVCMain_ = null;
    }

    public void Subscribe(IMicrophoneSubscriber listener) {
      subscribers_.Add(listener);
    }

    public bool Unsubscribe(IMicrophoneSubscriber listener) {
      return subscribers_.Remove(listener);
    }

    /// <summary>
    /// Converts what the mic recorded since the last call and hands what is ready to the subscribers.
    /// </summary>
    public bool UpdateSubscribers() {
      int position = Microphone.GetPosition(Device);
      float[] samples = new float[(position - micPosition_ + micClip_.samples) % micClip_.samples];
      micClip_.GetData(samples, micPosition_);
      micPosition_ = position;
      easyVCMain_.SetFrame(samples);
      float[] ret = easyVCMain_.GetResult();
      if (ret != null) {
        foreach (var subscriber in subscribers_) {
          subscriber.ReceiveMicrophoneData(new ArraySegment<float>(ret), format_);
        }
      }
      return false;
    }

    private void Update() {
      // Parameters are pushed only after initialization has finished, since the native handle does
      // not exist before that.
      if (easyVCMain_ == null || !easyVCMain_.InitIsFinished) {
        return;
      }
      easyVCMain_.PitchMul = PitchMul;
      easyVCMain_.PitchAdd = PitchAdd;
      easyVCMain_.Alpha = Alpha;
    }

    /// <summary>
    /// Releases the native resamplers and converter owned by the EasyVCMain instance.
    /// </summary>
    private void OnDestroy() {
      if (easyVCMain_ != null) {
        easyVCMain_.Dispose();
      }
    }
  }
}

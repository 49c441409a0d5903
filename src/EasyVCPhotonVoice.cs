using System;
using System.Collections;
using System.Collections.Generic;
using Photon.Voice;
using Photon.Voice.Unity;
using UnityEngine;

namespace EasyVC {
  /// <summary>
  /// Voice conversion and mic input component with AudioSource
  /// </summary>
  [RequireComponent(typeof(AudioSource))]
  public class EasyVCPhotonVoice : MonoBehaviour, IAudioPusher<float> {
    ///<summary>Higher this value, the pitch is higher. Default: 1</summary>
    [Range(0f, 8f)]
    public float PitchMul = 1f;
    ///<summary>Higher this value, the pitch is higher by a fixed amount. Default: 0</summary>
    [Range(-100f, 400f)]
    public float PitchAdd = 0;
    ///<summary>Higher this value, the pitch is higher by a percentage. Default: 0.466</summary>
    [Range(0f, 1f)]
    public float Alpha = 0.466f;
    ///<summary>Specify the mic device name. Null works the default device.</summary>
    public string MicDeviceName = null;

    private string prevMic_ = null;
    private bool micIsStarted_ = false;
    private EasyVCMain easyVCMain_ = null;
    private Action<float[]> push_ = null;

    public int SamplingRate { get { return AudioSettings.outputSampleRate; } }
    public int Channels { get { return 1; } }
    public string Error { get { return null; } }

    /// <summary>
    /// Photon Voice's Recorder hands over the callback that takes the converted mono frames.
    /// </summary>
    public void SetCallback(Action<float[]> callback, ObjectFactory<float[], int> bufferFactory) {
      push_ = callback;
    }

    private void changeMic() {
      // Shares the mic-switching logic with EasyVCMicrophone, applied to this object's
      // AudioSource.
      EasyVCMicrophone.ChangeMic(MicDeviceName, GetComponent<AudioSource>(), ref micIsStarted_, ref prevMic_);
    }

    private IEnumerator Start() {
      changeMic();
      easyVCMain_ = new EasyVCMain();
      yield return easyVCMain_.InitCoroutine(AudioSettings.outputSampleRate, AudioSettings.outputSampleRate);
      // The Recorder takes this component as its input, through a factory.
      var recorder = GetComponent<Recorder>();
      recorder.SourceType = Recorder.InputSourceType.Factory;
      recorder.InputFactory = () => this;
      recorder.RestartRecording();
    }

    private void Update() {
      // A new device is opened whenever the field no longer matches the last one used.
      if (prevMic_ != MicDeviceName) {
        changeMic();
      }
      if (easyVCMain_ == null || !easyVCMain_.InitIsFinished) {
        return;
      }
      easyVCMain_.PitchMul = PitchMul;
      easyVCMain_.PitchAdd = PitchAdd;
      easyVCMain_.Alpha = Alpha;
    }

    private void OnDestroy() {
      if (easyVCMain_ != null) {
        easyVCMain_.Dispose();
      }
    }

    private void OnAudioFilterRead(float[] data, int channels) {
      // The mic's sound, converted, goes to Photon Voice once a full block is ready.
      if (easyVCMain_ != null) {
        float[] samples = EasyVCLocal.ToMono(data, channels);
        easyVCMain_.SetFrame(samples);
        float[] ret = easyVCMain_.GetResult(samples.Length);
        if (ret != null && push_ != null) {
          push_(ret);
        }
      }
      // Sends silence to the mixer on every audio callback, so this object's local output is
      // always muted.
      Array.Clear(data, 0, data.Length);
    }
  }
}

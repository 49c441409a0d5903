using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace EasyVC {
  /// <summary>
  /// Voice conversion and mic input component with AudioSource
  /// </summary>
  [RequireComponent(typeof(AudioSource))]
  public class EasyVCPhotonVoice : MonoBehaviour {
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

    private void changeMic() {
      // Shares the mic-switching logic with EasyVCMicrophone, applied to this object's
      // AudioSource.
      EasyVCMicrophone.ChangeMic(MicDeviceName, GetComponent<AudioSource>(), ref micIsStarted_, ref prevMic_);
    }

    private IEnumerator Start() {
      changeMic();
      yield break;
    }

    private void Update() {
      // A new device is opened whenever the field no longer matches the last one used.
      if (prevMic_ != MicDeviceName) {
        changeMic();
      }
    }

    private void OnAudioFilterRead(float[] data, int channels) {
      // Sends silence to the mixer on every audio callback, so this object's local output is
      // always muted.
      Array.Copy(new float[data.Length], data, data.Length);
    }
  }
}

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EasyVC {
  /// <summary>
  /// Mic input component with AudioSource
  /// </summary>
  [RequireComponent(typeof(AudioSource))]
  public class EasyVCMicrophone : MonoBehaviour {
    ///<summary>Specify the mic device name. Null works the default device.</summary>
    public string MicDeviceName = null;

    private string prevMic_ = null;
    private bool micIsStarted_ = false;
    private AudioSource audioSource_;

    /// <summary>
    /// Change the input mic device.
    /// You need to specify the AudioSource component, the bool variable of the presence of input microphone mic device, and the name of the microphone device that was input last time.
    /// </summary>
    static public void ChangeMic(string micDeviceName, AudioSource audioSource, ref bool micIsStarted, ref string prevMic) {
      string mic = micDeviceName;
      // An empty name counts as null, which selects the default device.
      if (mic == "") {
        mic = null;
      }
      if (mic != null && !Microphone.devices.Contains(mic)) {
        return;
      }
      int newFrequency;
      int minFreq, maxFreq;
      Microphone.GetDeviceCaps(mic, out minFreq, out maxFreq);
      // Zero for both caps means any rate works; preference order is 48000, 24000, 16000, then
      // 44100.
      if (((minFreq <= 48000) || (minFreq == 0)) && ((maxFreq >= 48000) || (maxFreq == 0))) {
        newFrequency = 48000;
      } else if (((minFreq <= 24000) || (minFreq == 0)) && ((maxFreq >= 24000) || (maxFreq == 0))) {
        newFrequency = 24000;
      } else if (((minFreq <= 16000) || (minFreq == 0)) && ((maxFreq >= 16000) || (maxFreq == 0))) {
        newFrequency = 16000;
      } else if (((minFreq <= 44100) || (minFreq == 0)) && ((maxFreq >= 44100) || (maxFreq == 0))) {
        newFrequency = 44100;
      } else {
        Debug.LogError("This microphone is not supported. (minFreq: " + minFreq.ToString() + ", maxFreq: " + maxFreq.ToString() + ")");
        return;
      }
      // Stops the previous device before starting a new one.
      if (micIsStarted) {
        audioSource.Stop();
        Microphone.End(prevMic);
      }
      micIsStarted = true;
      // Stores the name as given, not its null form, so Update stops comparing unequal.
      prevMic = micDeviceName;
      // Ten-second looping buffer at the chosen rate.
      audioSource.clip = Microphone.Start(mic, true, 10, newFrequency);
      audioSource.loop = true;
      while (Microphone.IsRecording(mic) && Microphone.GetPosition(mic) < newFrequency / 100) ;
      // Playback begins once about 10 ms has been recorded; this wait blocks the main thread until
      // then, and ends at once when the recording did not start.
      audioSource.Play();
    }

    private IEnumerator Start() {
      audioSource_ = GetComponent<AudioSource>();
      ChangeMic(MicDeviceName, audioSource_, ref micIsStarted_, ref prevMic_);
      yield break;
    }

    private void Update() {
      if (prevMic_ != MicDeviceName) {
        ChangeMic(MicDeviceName, audioSource_, ref micIsStarted_, ref prevMic_);
      }
    }
  }
}

using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace EasyVC {
  /// <summary>
  /// Voice conversion component with AudioSource
  /// </summary>
  [RequireComponent(typeof(AudioSource))]
  public class EasyVCLocal : MonoBehaviour {
    ///<summary>Choosing Auto automatically selects OnAudioFilterRead if the LoadType of the AudioClip is DecompressOnLoad.</summary>
    public enum Mode {
      Auto = 0,
      ForceRealTime = 1,
    }
    public Mode ProcessMode = Mode.Auto;
    ///<summary>Higher this value, the pitch is higher. Default: 1</summary>
    [Range(0f, 8f)]
    public float PitchMul = 1f;
    ///<summary>Higher this value, the pitch is higher by a fixed amount. Default: 0</summary>
    [Range(-100f, 400f)]
    public float PitchAdd = 0;
    ///<summary>Higher this value, the pitch is higher by a percentage. Default: 0.466</summary>
    [Range(0f, 1f)]
    public float Alpha = 0.466f;

    private AudioSource audioSource_;
    private AudioClip audioClip_ = null;
    private bool isFilter_ = false;
    private EasyVCMain easyVCMain_ = null;
    private bool isIniting_ = false;

    /// <summary>
    /// Chooses between real-time filtering and converting the whole clip at once; the isIniting_
    /// guard keeps a second call from starting while one is running.
    /// </summary>
    private IEnumerator init(bool isStart) {
      if (isIniting_) {
        yield break;
      }
      isIniting_ = true;
      if (ProcessMode == Mode.Auto) {
        // In Auto mode, a missing clip or any load type other than DecompressOnLoad goes through
        // OnAudioFilterRead, because only decompressed clips can be read with GetData.
        isFilter_ = audioSource_.clip == null || audioSource_.clip.loadType != AudioClipLoadType.DecompressOnLoad;
      } else {
        isFilter_ = ProcessMode == Mode.ForceRealTime;
      }
      easyVCMain_ = new EasyVCMain();
      if (isFilter_) {
        // Real-time filtering keeps the mixer rate on both sides so the output buffer length
        // matches the input.
        yield return easyVCMain_.InitCoroutine(AudioSettings.outputSampleRate, AudioSettings.outputSampleRate);
      } else {
        // Whole-clip conversion outputs at 24000 Hz, the converter's native rate, so no output
        // resampling is needed.
        yield return easyVCMain_.InitCoroutine(audioSource_.clip.frequency, 24000);
      }
      if (!isFilter_ && audioSource_.clip != null) {
        // GetData fills interleaved samples, so the buffer holds samples times channels values.
        float[] samples = new float[audioSource_.clip.samples * audioSource_.clip.channels];
        audioSource_.clip.GetData(samples, 0);
        easyVCMain_.PitchMul = PitchMul;
        easyVCMain_.PitchAdd = PitchAdd;
        easyVCMain_.Alpha = Alpha;
        // Parameters are copied before ExecAll because whole-clip conversion reads them once;
        // later slider changes do not affect the clip. The channels are averaged to mono first.
        float[] ret = easyVCMain_.ExecAll(ToMono(samples, audioSource_.clip.channels));
        // The new clip is mono, as the converter's output, and is created at 24000 Hz to match it.
        audioClip_ = AudioClip.Create("EasyVC", ret.Length, 1, 24000, false);
        audioClip_.SetData(ret, 0);
        audioSource_.clip = audioClip_;
        // Restarts playback so the replaced clip is heard, including when playOnAwake already
        // started the original clip before conversion finished.
        if (audioSource_.isPlaying || (isStart && audioSource_.playOnAwake)) {
          audioSource_.Stop();
          audioSource_.Play();
        }
      }
      isIniting_ = false;
    }

    private void Start() {
      audioSource_ = GetComponent<AudioSource>();
      StartCoroutine(init(true));
    }

    private void Update() {
      // Update is ignored until the native side is ready; in clip mode parameters were already
      // applied at conversion time.
      if (easyVCMain_ == null || !easyVCMain_.InitIsFinished) {
        return;
      }
      if (isFilter_) {
        easyVCMain_.PitchMul = PitchMul;
        easyVCMain_.PitchAdd = PitchAdd;
        easyVCMain_.Alpha = Alpha;
      }
    }

    private void OnDestroy() {
      if (easyVCMain_ != null) {
        easyVCMain_.Dispose();
      }
    }

    /// <summary>
    /// Channels are averaged to mono because the converter processes a single channel; for
    /// example, stereo 2048 values give 1024 mono samples.
    /// </summary>
    static internal float[] ToMono(float[] data, int channels) {
      float[] samples = new float[data.Length / channels];
      for (int i = 0; i < samples.Length; i++) {
        for (int j = 0; j < channels; j++) {
          samples[i] += data[i * channels + j];
        }
        samples[i] /= channels;
      }
      return samples;
    }

    private void OnAudioFilterRead(float[] data, int channels) {
      // Outputs silence while initialization runs, so unconverted audio never plays.
      if (isIniting_) {
        Array.Clear(data, 0, data.Length);
        return;
      }
      if (!isFilter_) {
        return;
      }
      float[] samples = ToMono(data, channels);
      easyVCMain_.SetFrame(samples);
      // GetResult returns null until enough converted samples are buffered for a full block, and
      // the block is then silenced.
      float[] ret = easyVCMain_.GetResult(samples.Length);
      if (ret != null) {
        // The same mono result is written to every channel of the interleaved buffer.
        for (int i = 0; i < channels; i++) {
          int index = 0;
          for (int j = i; j < data.Length; j += channels) {
            data[j] = ret[index];
            index += 1;
          }
        }
      } else {
        Array.Clear(data, 0, data.Length);
      }
    }
  }
}

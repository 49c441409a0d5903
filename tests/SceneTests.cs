/*
 * Builds the example's scenes over sawtooth microphones made by Mics and runs them one
 * Engine.Frame at a time. The tests cover EasyVCLocal in clip and real-time modes,
 * EasyVCMicrophone's device switching and EasyVCMicUI's wiring. They also cover what Photon Voice
 * and Dissonance transmit and the role EasyVCMLAPIStart starts. Pitch checks set PitchMul 2 on the
 * 150 Hz sawtooth and expect about 300 Hz.
 */
using System.IO;
using System.Linq;
using Dissonance;
using EasyVC.Example;
using MLAPI;
using Photon.Voice.Unity;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace EasyVC.Tests {
  public class SceneTests : Scene {
    [Fact]
    public void Local_ClipMode_PlaysTheConverted24000HzClip_OfAMonoOrAStereoClip() {
      var mono = Path.Combine(Mics(16000), "mic0.wav");
      var stereo = Path.Combine(Path.GetDirectoryName(mono), "stereo.wav");
      // A stereo copy whose right channel is silent.
      Engine.SaveWav(stereo, Saw(16000, 2).SelectMany(v => new[] { v, 0f }).ToArray(), 16000, 2);
      foreach (var wav in new[] { mono, stereo }) {
        // Reset between the two files, since the Scene constructor resets only once per test.
        Engine.Reset();
        var source = Scenes.Clip(wav);
        source.GetComponent<EasyVCLocal>().PitchMul = 2;
        source.GetComponent<EasyVCLocal>().PitchAdd = 100;
        Engine.Frame();
        Assert.True(source.isPlaying);
        Assert.Equal(24000, source.clip.frequency);
        // The 2 s clip is replaced by one at 24000 Hz, so about 2 × 24000 = 48000 samples.
        Assert.InRange(source.clip.samples, 47500, 48500);
        var played = new float[source.clip.samples];
        source.clip.GetData(played, 0);
        // 150 × 2 + 100 = 400 Hz.
        Assert.InRange(F0(played, 24000), 380, 420);
      }
    }

    [Fact]
    public void Local_RealTimeMode_IsSilentAtFirst_ThenPlaysTheConvertedSound() {
      var source = Scenes.Clip(Path.Combine(Mics(48000), "mic0.wav"));
      var local = source.GetComponent<EasyVCLocal>();
      local.ProcessMode = EasyVCLocal.Mode.ForceRealTime;
      Engine.Frame();
      // The first frame's mix is all zero.
      Assert.All(Engine.Mix, v => Assert.Equal(0, v));
      local.PitchMul = 2;
      Frames(60);
      // Step 2 reads only the left channel of the interleaved mix.
      Assert.InRange(F0(Engine.Mix.ToArray(), 48000, 2), 285, 315);
    }

    [Fact]
    public void Microphone_TakesTheDefault_SwitchesByName_IgnoresUnknownNames_RefusesUnusableRates() {
      // mic0 at 48000 Hz, mic1 at 16000 Hz, mic2 at 8000 Hz. mic0 comes first in ordinal order, so
      // it is the default.
      Microphone.Folder = Mics(48000, 16000, 8000);
      var voice = new GameObject("Voice");
      var source = voice.AddComponent<AudioSource>();
      var microphone = voice.AddComponent<EasyVCMicrophone>();
      Engine.Frame();
      Assert.Equal("mic0", source.clip.name);
      Assert.True(source.isPlaying);
      microphone.MicDeviceName = "mic1";
      Engine.Frame();
      Assert.Equal("mic1", source.clip.name);
      Assert.Equal(16000, source.clip.frequency);
      // A name that is not a device leaves mic1 in place.
      microphone.MicDeviceName = "unknown";
      Engine.Frame();
      Assert.Equal("mic1", source.clip.name);
      // The 8000 Hz device is refused with a logged error and mic1 stays.
      microphone.MicDeviceName = "mic2";
      Assert.Contains("not supported", Errors(Engine.Frame));
      Assert.Equal("mic1", source.clip.name);
    }

    [Fact]
    public void MicUI_ControlsReachTheComponents() {
      var ui = Scenes.Mic(Mics(48000, 24000));
      Engine.Frame();
      ui.ClickMaleToFemale();
      // ClickMaleToFemale's values also show in the input field with three decimals.
      Assert.Equal(new[] { 3.5f, 0, 0.6f }, new[] { ui.EasyVCComponent.PitchMul, ui.EasyVCComponent.PitchAdd, ui.EasyVCComponent.Alpha });
      Assert.Equal("3.500", ui.PitchMulSlider.GetComponent<InputField>().text);
      ui.ClickRobot();
      Assert.Equal(new[] { 0, 200, 0.466f }, new[] { ui.PitchMulSlider.value, ui.PitchAddSlider.value, ui.AlphaSlider.value });
      // Text that is not a number leaves PitchAdd at 200.
      Scenes.Type("PitchAdd", "abc");
      Assert.Equal(200, ui.EasyVCComponent.PitchAdd);
      Scenes.Type("PitchAdd", "50");
      Assert.Equal(50, ui.EasyVCComponent.PitchAdd);
      // Index 1 picks mic1, in effect after the next frame.
      ui.MicDeviceDropdown.value = 1;
      Engine.Frame();
      Assert.Equal("mic1", ui.MicrophoneComponent.GetComponent<AudioSource>().clip.name);
      // Escape makes the UI call Application.Quit.
      Input.Press(KeyCode.Escape);
      Engine.Frame();
      Assert.True(Application.HasQuit);
    }

    [Fact]
    public void PhotonVoice_TransmitsTheConvertedVoice_AndMutesTheLocalOutput() {
      var component = Scenes.Photon(Mics(48000));
      component.PitchMul = 2;
      Frames(60);
      Assert.InRange(F0(component.GetComponent<Recorder>().Transmitted.ToArray(), 48000), 285, 315);
      // The voice is transmitted while the local mix stays silent.
      Assert.All(Engine.Mix, v => Assert.Equal(0, v));
    }

    [Fact]
    public void Dissonance_TransmitsTheConvertedVoiceAt48000() {
      var component = Scenes.Dissonance(Mics(16000), true);
      component.PitchMul = 2;
      Frames(60);
      var comms = component.GetComponent<DissonanceComms>();
      // A 16000 Hz microphone is transmitted at 48000 Hz.
      Assert.Equal(48000, comms.TransmittedFormat.SampleRate);
      Assert.InRange(F0(comms.Transmitted.ToArray(), 48000), 285, 315);
    }

    [Fact]
    public void MLAPIStart_StartsTheRoleThatIsHostSays() {
      Scenes.Dissonance(Mics(48000), false);
      Engine.Frame();
      // With IsHost false, only the client is started.
      Assert.Equal(new[] { false, true }, new[] { NetworkManager.Singleton.IsHost, NetworkManager.Singleton.IsClient });
      Engine.Reset();
      Scenes.Dissonance(Mics(48000), true);
      Engine.Frame();
      Assert.True(NetworkManager.Singleton.IsHost);
    }
  }
}

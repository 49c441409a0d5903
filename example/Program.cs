// The start: plays Unity's part. It builds each scene in code as its Unity scene would hold it, runs
// frames until done and writes what is heard or sent as a WAV file.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Dissonance;
using EasyVC.Sample;
using MLAPI;
using Photon.Voice.Unity;
using UnityEngine;
using UnityEngine.UI;

namespace EasyVC.Example {
  public static class Scenes {
    /// <summary>An AudioSource that plays the WAV file as a DecompressOnLoad clip, with EasyVCLocal.</summary>
    public static AudioSource Clip(string wav) {
      // Scenes.Clip: The AudioSource starts at the first audio mix, because playOnAwake defaults
      // to true. EasyVCLocal sits on the same GameObject, so it gets OnAudioFilterRead for that
      // source.
      var gameObject = new GameObject("Voice");
      var source = gameObject.AddComponent<AudioSource>();
      source.clip = AudioClip.Load(wav);
      gameObject.AddComponent<EasyVCLocal>();
      return source;
    }

    /// <summary>The sample scene over the microphones in a folder.</summary>
    public static EasyVCMicUI Mic(string folder) {
      // Microphone.Folder is static state shared by the whole run. It is set before any frame, so
      // the components see this folder's WAV files as devices.
      Microphone.Folder = folder;
      var voice = new GameObject("Voice");
      voice.AddComponent<AudioSource>();
      var ui = new GameObject("UI").AddComponent<EasyVCMicUI>();
      ui.MicrophoneComponent = voice.AddComponent<EasyVCMicrophone>();
      ui.EasyVCComponent = voice.AddComponent<EasyVCLocal>();
      ui.EasyVCComponent.ProcessMode = EasyVCLocal.Mode.ForceRealTime;
      // Each slider starts at the component's current value. slider() sets that value before
      // adding listeners, so this setup calls neither the Change method nor SliderChanged.
      ui.PitchMulSlider = slider("PitchMul", ui.EasyVCComponent.PitchMul, ui.ChangePitchMul);
      ui.PitchAddSlider = slider("PitchAdd", ui.EasyVCComponent.PitchAdd, ui.ChangePitchAdd);
      ui.AlphaSlider = slider("Alpha", ui.EasyVCComponent.Alpha, ui.ChangeAlpha);
      var dropdown = new GameObject("MicDevice");
      ui.MicDeviceDropdown = dropdown.AddComponent<Dropdown>();
      ui.MicDeviceDropdown.captionText = dropdown.AddComponent<Text>();
      ui.MicDeviceDropdown.onValueChanged.AddListener(ui.ChangeMicDevice);
      return ui;
    }

    /// <summary>A slider with its input field and EasyVCSliderField on one GameObject.</summary>
    private static Slider slider(string name, float value, UnityEngine.Events.UnityAction<float> change) {
      var gameObject = new GameObject(name);
      var slider = gameObject.AddComponent<Slider>();
      var field = gameObject.AddComponent<EasyVCSliderField>();
      slider.value = value;
      field.TargetSlider = slider;
      field.TargetInputField = gameObject.AddComponent<InputField>();
      slider.onValueChanged.AddListener(change);
      slider.onValueChanged.AddListener(field.SliderChanged);
      field.TargetInputField.onEndEdit.AddListener(field.InputFieldChanged);
      return slider;
    }

    /// <summary>Types text into the named slider's input field.</summary>
    public static void Type(string name, string text) {
      // Matches by GameObject name, which slider() set to the parameter name, such as "PitchMul".
      // First throws when no object has that name.
      var field = Engine.Scene.First(g => g.name == name).GetComponent<InputField>();
      field.text = text;
      // Invoking onEndEdit by hand runs InputFieldChanged as a finished edit would.
      field.onEndEdit.Invoke(text);
    }

    public static EasyVCPhotonVoice Photon(string folder) {
      Microphone.Folder = folder;
      var gameObject = new GameObject("Voice");
      gameObject.AddComponent<AudioSource>();
      gameObject.AddComponent<Recorder>();
      return gameObject.AddComponent<EasyVCPhotonVoice>();
    }

    public static EasyVCDissonance Dissonance(string folder, bool isHost) {
      Microphone.Folder = folder;
      var gameObject = new GameObject("DissonanceSetup");
      gameObject.AddComponent<NetworkManager>();
      // IsHost is set before any frame, so it is in place when Start runs in the first
      // Engine.Frame.
      gameObject.AddComponent<EasyVCMLAPIStart>().IsHost = isHost;
      gameObject.AddComponent<DissonanceComms>();
      return gameObject.AddComponent<EasyVCDissonance>();
    }
  }

  public static class Program {
    public static int Main(string[] args) {
      string[] scenes = { "clip", "mic", "photon", "dissonance" };
      // Exit code 2 unless there are at least three arguments, the scene name is known and INPUT
      // exists as a file or a folder.
      if (args.Length < 3 || !scenes.Contains(args[0]) || !(File.Exists(args[1]) || Directory.Exists(args[1]))) {
        Console.Error.WriteLine("usage: example clip|mic|photon|dissonance INPUT OUTPUT.wav [ACTION...]");
        return 2;
      }
      var actions = args.Skip(3).ToArray();
      int rate = AudioSettings.outputSampleRate;
      if (args[0] == "clip") {
        var source = Scenes.Clip(args[1]);
        // A do-while, so at least one frame runs: isPlaying stays false until the first audio mix
        // starts the source.
        do {
          Engine.Frame();
        } while (source.isPlaying);
        Engine.SaveWav(args[2], Engine.Mix.ToArray(), rate, 2);
        return 0;
      }
      // The other scenes need INPUT to be a folder with at least one WAV file. Its first file in
      // ordinal order, the order Microphone.devices uses, sets the run length.
      var first = AudioClip.Load(Directory.GetFiles(args[1], "*.wav").OrderBy(n => n, StringComparer.Ordinal).First());
      // The file's length at the output rate in 1024-frame buffers, rounded down. For example, 2 s
      // at 16000 Hz is 32000 samples; × 48000 / 16000 = 96000; / 1024 = 93 frames. The long cast
      // keeps samples × rate from overflowing int.
      long frames = (long)first.samples * rate / first.frequency / Engine.BufferFrames;
      if (args[0] == "mic") {
        var ui = Scenes.Mic(args[1]);
        // One frame first, so each behaviour's Start has run before the actions act on the UI.
        Engine.Frame();
        // Actions apply in order: Escape, mic=N, Name=text, or the name of a public EasyVCMicUI
        // method without arguments, such as ClickRobot.
        foreach (var action in actions) {
          if (action == "Escape") {
            // The key stays down only until the end of the next frame, the first one of run.
            Input.Press(KeyCode.Escape);
          } else if (action.StartsWith("mic=")) {
            ui.MicDeviceDropdown.value = int.Parse(action.Substring(4));
          } else if (action.Contains("=")) {
            Scenes.Type(action.Split('=')[0], action.Split('=')[1]);
          } else {
            typeof(EasyVCMicUI).GetMethod(action).Invoke(ui, null);
          }
        }
        run(frames);
        Engine.SaveWav(args[2], Engine.Mix.ToArray(), rate, 2);
        return 0;
      }
      // Dissonance is always started as host here.
      MonoBehaviour component = args[0] == "photon" ? Scenes.Photon(args[1]) : Scenes.Dissonance(args[1], true);
      foreach (var action in actions) {
        // Each action is Field=value on a public field of the component, such as PitchMul=2. The
        // invariant culture makes 0.5 parse the same in every locale, and an unknown field name
        // ends in an exception.
        var field = component.GetType().GetField(action.Split('=')[0]);
        field.SetValue(component, Convert.ChangeType(action.Split('=')[1], field.FieldType, CultureInfo.InvariantCulture));
      }
      run(frames);
      if (component is EasyVCPhotonVoice) {
        // Recorder.Transmitted holds mono samples at the output rate.
        Engine.SaveWav(args[2], component.GetComponent<Recorder>().Transmitted.ToArray(), rate, 1);
      } else {
        var comms = component.GetComponent<DissonanceComms>();
        // The rate written is the format of the last buffer Dissonance received.
        Engine.SaveWav(args[2], comms.Transmitted.ToArray(), comms.TransmittedFormat.SampleRate, 1);
      }
      return 0;
    }

    private static void run(long frames) {
      // Stops early once Application.Quit was called, for example after Escape.
      for (long i = 0; i < frames && !Application.HasQuit; i++) {
        Engine.Frame();
      }
    }
  }
}

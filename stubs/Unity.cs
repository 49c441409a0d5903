// Stand-in for the Unity engine, which can't be had here: a plain replacement, not a rebuild, with
// Unity's namespaces, names and shapes but only the members that the project, the other stand-ins
// and the example call. `Engine` (not Unity's) is the host's handle: it runs frames, mixes the audio
// and holds the scene.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using NAudio.Wave;

namespace UnityEngine {
  public class Object {
    public string name;

    /// <summary>
    /// This stub destroys only GameObjects, at once, and ignores any other Object. Unity also
    /// destroys components and assets, and does it after the current Update loop.
    /// </summary>
    public static void Destroy(Object obj) {
      if (obj is GameObject gameObject) {
        Engine.Destroy(gameObject);
      }
    }
  }

  public class Component : Object {
    public GameObject gameObject { get; internal set; }

    public T GetComponent<T>() {
      return gameObject.GetComponent<T>();
    }
  }

  public class MonoBehaviour : Component {
    internal bool started_;

    public void StartCoroutine(IEnumerator routine) {
      Engine.StartCoroutine(this, routine);
    }
  }

  public class GameObject : Object {
    internal readonly List<Component> components_ = new List<Component>();

    public GameObject(string name) {
      this.name = name;
      Engine.Scene.Add(this);
    }

    /// <summary>
    /// Unlike Unity, which calls Awake and OnEnable inside AddComponent, this stub sends nothing
    /// here. Start in the next Engine.Frame is a behaviour's first message.
    /// </summary>
    public T AddComponent<T>() where T : Component, new() {
      var component = new T { gameObject = this };
      components_.Add(component);
      return component;
    }

    public T GetComponent<T>() {
      return components_.OfType<T>().FirstOrDefault();
    }
  }

  /// <summary>Not Unity's: runs the scene's frames for a host.</summary>
  public static class Engine {
    public const int BufferFrames = 1024;
    public static readonly List<GameObject> Scene = new List<GameObject>();
    /// <summary>What is heard: interleaved stereo at AudioSettings.outputSampleRate.</summary>
    public static readonly List<float> Mix = new List<float>();

    private class Routine {
      public MonoBehaviour Owner;
      public Stack<IEnumerator> Stack = new Stack<IEnumerator>();
      public long Frame;
    }
    private static readonly List<Routine> routines_ = new List<Routine>();
    private static Stopwatch clock_;
    private static long frame_;

    /// <summary>One frame: Start for new behaviours, Update, coroutines, then one audio buffer.</summary>
    public static void Frame() {
      clock_ = clock_ ?? Stopwatch.StartNew();
      foreach (var behaviour in Behaviours().Where(b => !b.started_)) {
        behaviour.started_ = true;
        if (Send(behaviour, "Start") is IEnumerator routine) {
          StartCoroutine(behaviour, routine);
        }
      }
      foreach (var behaviour in Behaviours().Where(b => b.started_)) {
        Send(behaviour, "Update");
      }
      foreach (var routine in routines_.ToList()) {
        if (routine.Frame < frame_ && routines_.Contains(routine)) {
          step(routine);
        }
      }
      while (clock_.Elapsed.TotalSeconds < frame_ * BufferFrames / (double)AudioSettings.outputSampleRate) {
        Thread.Sleep(1);
      }
      mixAudio();
      Input.down_.Clear();
      frame_++;
    }

    /// <summary>Destroys the scene and clears the mix, for the next one.</summary>
    public static void Reset() {
      foreach (var gameObject in Scene.ToList()) {
        Destroy(gameObject);
      }
      Mix.Clear();
      clock_ = null;
      frame_ = 0;
      Application.HasQuit = false;
    }

    public static void SaveWav(string path, float[] samples, int rate, int channels) {
      using (var writer = new WaveFileWriter(path, WaveFormat.CreateIeeeFloatWaveFormat(rate, channels))) {
        writer.WriteSamples(samples, 0, samples.Length);
      }
    }

    internal static void StartCoroutine(MonoBehaviour owner, IEnumerator routine) {
      var started = new Routine { Owner = owner };
      started.Stack.Push(routine);
      routines_.Add(started);
      step(started);
    }

    internal static void Destroy(GameObject gameObject) {
      if (!Scene.Contains(gameObject)) {
        return;
      }
      routines_.RemoveAll(r => r.Owner.gameObject == gameObject);
      foreach (var behaviour in gameObject.components_.OfType<MonoBehaviour>()) {
        Send(behaviour, "OnDestroy");
      }
      Scene.Remove(gameObject);
    }

    private static List<MonoBehaviour> Behaviours() {
      return Scene.SelectMany(g => g.components_.OfType<MonoBehaviour>()).ToList();
    }

    /// <summary>Calls a message method, found by name as Unity finds it; an exception is logged.</summary>
    private static object Send(MonoBehaviour behaviour, string message, params object[] args) {
      var method = behaviour.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
      if (method == null || !Scene.Contains(behaviour.gameObject)) {
        return null;
      }
      try {
        return method.Invoke(behaviour, args);
      } catch (TargetInvocationException e) {
        Debug.LogError(e.InnerException);
        return null;
      }
    }

    /// <summary>Runs a coroutine to its next yield; a yielded IEnumerator runs to its end first.</summary>
    private static void step(Routine routine) {
      routine.Frame = frame_;
      while (routine.Stack.Count > 0) {
        var top = routine.Stack.Peek();
        bool more;
        try {
          more = top.MoveNext();
        } catch (Exception e) {
          Debug.LogError(e);
          break;
        }
        if (!more) {
          routine.Stack.Pop();
        } else if (top.Current is IEnumerator inner) {
          routine.Stack.Push(inner);
        } else {
          return;
        }
      }
      routines_.Remove(routine);
    }

    private static void mixAudio() {
      var mix = new float[BufferFrames * 2];
      foreach (var gameObject in Scene.ToList()) {
        foreach (var source in gameObject.components_.OfType<AudioSource>()) {
          var data = source.read(BufferFrames, AudioSettings.outputSampleRate);
          if (data == null) {
            continue;
          }
          foreach (var behaviour in gameObject.components_.OfType<MonoBehaviour>()) {
            // Unity calls OnAudioFilterRead on its audio thread. Here it runs on the calling
            // thread inside Engine.Frame, after Update and the coroutines.
            Send(behaviour, "OnAudioFilterRead", data, 2);
          }
          for (int i = 0; i < mix.Length; i++) {
            mix[i] += data[i];
          }
        }
      }
      Mix.AddRange(mix);
    }
  }

  public class AudioSource : Component {
    public AudioClip clip;
    public bool playOnAwake = true;
    public bool loop;
    public bool isPlaying { get; private set; }
    private double position_;
    private bool awoken_;

    public void Play() {
      position_ = 0;
      isPlaying = true;
    }

    public void Stop() {
      isPlaying = false;
    }

    /// <summary>One stereo buffer of the clip at the output rate, or null when not playing.</summary>
    internal float[] read(int frames, int rate) {
      // Unity starts a playOnAwake source when it awakes. This stub starts it at its first audio
      // read, so a clip assigned after AddComponent still plays.
      if (!awoken_ && playOnAwake && clip != null) {
        Play();
      }
      awoken_ = true;
      if (!isPlaying || clip == null) {
        return null;
      }
      var data = new float[frames * 2];
      for (int i = 0; i < frames; i++, position_ += (double)clip.frequency / rate) {
        if (position_ >= clip.samples && !loop) {
          isPlaying = false;
          break;
        }
        position_ %= clip.samples;
        data[i * 2] = clip.sample(position_, 0);
        data[i * 2 + 1] = clip.sample(position_, clip.channels - 1);
      }
      return data;
    }
  }

  public enum AudioClipLoadType {
    DecompressOnLoad,
    CompressedInMemory,
    Streaming,
  }

  public class AudioClip : Object {
    /// <summary>
    /// Unity's loadType is read-only; this stub lets it be set.
    /// </summary>
    public AudioClipLoadType loadType { get; set; } = AudioClipLoadType.DecompressOnLoad;
    public int frequency { get; private set; }
    public int channels { get; private set; }
    public int samples => data_.Length / channels;
    private float[] data_;

    public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) {
      return new AudioClip { name = name, data_ = new float[lengthSamples * channels], channels = channels, frequency = frequency };
    }

    /// <summary>Not Unity's: a clip holding a WAV file.</summary>
    public static AudioClip Load(string path) {
      using (var reader = new WaveFileReader(path)) {
        var provider = reader.ToSampleProvider();
        var data = new float[reader.SampleCount * provider.WaveFormat.Channels];
        var clip = Create(Path.GetFileNameWithoutExtension(path), 0, provider.WaveFormat.Channels, provider.WaveFormat.SampleRate, false);
        clip.data_ = data.Take(provider.Read(data, 0, data.Length)).ToArray();
        return clip;
      }
    }

    /// <summary>Interleaved samples from offsetSamples on, wrapping at the clip's end.</summary>
    public bool GetData(float[] data, int offsetSamples) {
      for (int i = 0; i < data.Length; i++) {
        data[i] = data_[(offsetSamples * channels + i) % data_.Length];
      }
      return true;
    }

    public bool SetData(float[] data, int offsetSamples) {
      for (int i = 0; i < data.Length; i++) {
        data_[(offsetSamples * channels + i) % data_.Length] = data[i];
      }
      return true;
    }

    /// <summary>The channel's value at a fractional sample position, interpolated.</summary>
    internal float sample(double position, int channel) {
      int index = (int)position;
      if (index >= samples) {
        return 0;
      }
      float next = index + 1 < samples ? data_[(index + 1) * channels + channel] : 0;
      return data_[index * channels + channel] + (float)(position - index) * (next - data_[index * channels + channel]);
    }
  }

  public static class AudioSettings {
    public static int outputSampleRate { get; set; } = 48000;
  }

  /// <summary>
  /// The devices are the WAV files of Folder, named by the file name without extension; a recording
  /// is known by the name it was started with, so the position polls read no folder.
  /// </summary>
  public static class Microphone {
    public static string Folder;
    private static readonly Dictionary<string, (Stopwatch clock, int rate, bool loop, int length)> recording_ =
      new Dictionary<string, (Stopwatch, int, bool, int)>();

    public static string[] devices => Folder == null ? new string[0] :
      Directory.GetFiles(Folder, "*.wav").Select(Path.GetFileNameWithoutExtension).OrderBy(n => n, StringComparer.Ordinal).ToArray();

    private static string device(string name) {
      return name ?? devices.FirstOrDefault();
    }

    public static void GetDeviceCaps(string deviceName, out int minFreq, out int maxFreq) {
      using (var reader = new WaveFileReader(Path.Combine(Folder, device(deviceName) + ".wav"))) {
        minFreq = maxFreq = reader.WaveFormat.SampleRate;
      }
    }

    /// <summary>A mono clip of lengthSec at frequency, holding the device's sound.</summary>
    public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency) {
      // Unity writes a recording into the clip as it arrives. This stub fills the whole clip at
      // Start with the file, resampled to frequency and averaged to mono; only GetPosition moves
      // with time.
      var file = AudioClip.Load(Path.Combine(Folder, device(deviceName) + ".wav"));
      var clip = AudioClip.Create(device(deviceName), lengthSec * frequency, 1, frequency, false);
      var data = new float[clip.samples];
      for (int i = 0; i < data.Length; i++) {
        double position = i * (double)file.frequency / frequency;
        data[i] = (file.sample(position, 0) + file.sample(position, file.channels - 1)) / 2;
      }
      clip.SetData(data, 0);
      recording_[deviceName ?? ""] = (Stopwatch.StartNew(), frequency, loop, clip.samples);
      return clip;
    }

    public static void End(string deviceName) {
      recording_.Remove(deviceName ?? "");
    }

    public static bool IsRecording(string deviceName) {
      return recording_.ContainsKey(deviceName ?? "");
    }

    /// <summary>The recording position, moving with the wall clock from Start.</summary>
    public static int GetPosition(string deviceName) {
      if (!recording_.TryGetValue(deviceName ?? "", out var r)) {
        return 0;
      }
      long position = (long)(r.clock.Elapsed.TotalSeconds * r.rate);
      return (int)(r.loop ? position % r.length : Math.Min(position, r.length));
    }
  }

  public static class Application {
    public static string streamingAssetsPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "StreamingAssets");
    public static string temporaryCachePath { get; } = Path.Combine(Path.GetTempPath(), "EasyVCCache");
    /// <summary>Not Unity's: set by Quit, for a host to read.</summary>
    public static bool HasQuit { get; internal set; }

    /// <summary>
    /// Unity closes the player here. This stub only sets HasQuit.
    /// </summary>
    public static void Quit() {
      HasQuit = true;
    }
  }

  public static class Debug {
    public static void LogError(object message) {
      Console.Error.WriteLine(message);
    }
  }

  public enum KeyCode {
    Escape = 27,
  }

  public static class Input {
    internal static readonly HashSet<KeyCode> down_ = new HashSet<KeyCode>();

    public static bool GetKeyDown(KeyCode key) {
      return down_.Contains(key);
    }

    /// <summary>Not Unity's: a host presses a key for the next frame.</summary>
    public static void Press(KeyCode key) {
      down_.Add(key);
    }
  }

  [AttributeUsage(AttributeTargets.Field)]
  public class RangeAttribute : Attribute {
    /// <summary>
    /// Unity's RangeAttribute keeps min and max; this one drops both.
    /// </summary>
    public RangeAttribute(float min, float max) {
    }
  }

  [AttributeUsage(AttributeTargets.Class)]
  public class RequireComponent : Attribute {
    /// <summary>
    /// Unity's AddComponent also adds the required component; this stub ignores the attribute.
    /// </summary>
    public RequireComponent(Type requiredComponent) {
    }
  }

  /// <summary>A finished request: the stand-in reads its file when it is sent.</summary>
  public class AsyncOperation {
  }
}

namespace UnityEngine.Networking {
  public class DownloadHandler {
    public byte[] data { get; internal set; }
  }

  /// <summary>Reads file:// URLs only.</summary>
  public class UnityWebRequest : IDisposable {
    public DownloadHandler downloadHandler { get; } = new DownloadHandler();
    private string url_;

    public static UnityWebRequest Get(string uri) {
      return new UnityWebRequest { url_ = uri };
    }

    public AsyncOperation SendWebRequest() {
      // Unity sends the request asynchronously. This stub reads the local file at once, inside
      // SendWebRequest.
      downloadHandler.data = File.ReadAllBytes(new Uri(url_).LocalPath);
      return new AsyncOperation();
    }

    public void Dispose() {
    }
  }
}

namespace UnityEngine.Events {
  public delegate void UnityAction<T0>(T0 arg0);

  public class UnityEvent<T0> {
    private UnityAction<T0> calls_;

    public void AddListener(UnityAction<T0> call) {
      calls_ += call;
    }

    public void Invoke(T0 arg0) {
      calls_?.Invoke(arg0);
    }
  }
}

namespace UnityEngine.UI {
  using UnityEngine.Events;

  public class Slider : MonoBehaviour {
    public UnityEvent<float> onValueChanged = new UnityEvent<float>();
    private float value_;

    public float value {
      get { return value_; }
      // Unity's Slider clamps value to minValue through maxValue, 0 to 1 by default. This stub
      // stores any value.
      set {
        if (value_ != value) {
          value_ = value;
          onValueChanged.Invoke(value);
        }
      }
    }
  }

  public class Text : MonoBehaviour {
    public string text;
  }

  /// <summary>Setting text does not fire onEndEdit; a host that types invokes it.</summary>
  public class InputField : MonoBehaviour {
    public string text;
    public UnityEvent<string> onEndEdit = new UnityEvent<string>();
  }

  public class Dropdown : MonoBehaviour {
    public class OptionData {
      public string text;
    }

    public List<OptionData> options = new List<OptionData>();
    public Text captionText;
    public UnityEvent<int> onValueChanged = new UnityEvent<int>();
    private int value_;

    public int value {
      get { return value_; }
      set {
        // Unity's Dropdown clamps value to the option indexes and refreshes captionText. This stub
        // does neither.
        if (value_ != value) {
          value_ = value;
          onValueChanged.Invoke(value);
        }
      }
    }
  }
}

/*
 * Wraps two native libraries: SPTK resampling filters and the nvc voice converter. init loads
 * filters that bring the input rate (16000, 44100 or 48000 Hz) to 24000 Hz and bring 24000 Hz
 * converter output to the requested rate, then creates the converter. InitIsFinished gates every
 * other call. ExecAll pushes a whole clip through at once, while SetFrame feeds frames to a native
 * thread and moves each ready batch, resampled, into a float queue that GetResult drains in order.
 * Dispose releases every handle, choosing the ds or us release from the digits of the handle's
 * key.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Networking;
using Debug = UnityEngine.Debug;

namespace EasyVC {
  /// <summary>
  /// Class that call shared libraries
  /// Create the instance and specify the sampling frequency of the input audio and the sampling frequency of the output audio.
  /// Input samples to ExecAll or SetFrame. If SetFrame is used, retrieve them with GetResult.
  /// </summary>
  public class EasyVCMain : IDisposable {
    //shared library
    private const string SPTK_DLL_NAME = "SptkDll";
    private const string NVC_DLL_NAME = "nvc";

    /// <summary>
    /// init calls this with dirPath_, the folder the lpfcoef files are read from or copied to,
    /// before it creates ds handles.
    /// </summary>
    [DllImport(SPTK_DLL_NAME, EntryPoint = "sptk_setLIB_ds")]
    static extern void sptk_setLIB_ds(string lib);

    [DllImport(SPTK_DLL_NAME, EntryPoint = "sptk_ds_init")]
    static extern IntPtr sptk_ds_init(int type);

    [DllImport(SPTK_DLL_NAME, EntryPoint = "sptk_ds_dispose")]
    static extern void sptk_ds_dispose(IntPtr dsStruct);

    /// <summary>
    /// Returns the number of samples written to yAll; convertFrequency and the 16000 Hz output path
    /// size yAll from the rate ratio plus one and copy out only that many.
    /// </summary>
    [DllImport(SPTK_DLL_NAME, EntryPoint = "sptk_ds_exec")]
    static extern int sptk_ds_exec(IntPtr dsStruct, double[] xAll, int xAllSize, double[] yAll);

    [DllImport(SPTK_DLL_NAME, EntryPoint = "sptk_setLIB_us")]
    static extern void sptk_setLIB_us(string lib);

    /// <summary>
    /// Takes the ratio as a string such as "23S" or "35", unlike sptk_ds_init, which takes it as a
    /// number.
    /// </summary>
    [DllImport(SPTK_DLL_NAME, EntryPoint = "sptk_us_init")]
    static extern IntPtr sptk_us_init(string type);

    [DllImport(SPTK_DLL_NAME, EntryPoint = "sptk_us_dispose")]
    static extern void sptk_us_dispose(IntPtr dsStruct);

    [DllImport(SPTK_DLL_NAME, EntryPoint = "sptk_us_exec")]
    static extern int sptk_us_exec(IntPtr dsStruct, double[] xAll, int xAllSize, double[] yAll);


    [DllImport(NVC_DLL_NAME, EntryPoint = "nvc_init")]
    static extern IntPtr nvc_init();

    /// <summary>
    /// ExecAll passes harvest as true and the realtime path passes false; both pass stoneMask as
    /// true and 1.0 for both volumes.
    /// </summary>
    [DllImport(NVC_DLL_NAME, EntryPoint = "nvc_setValues")]
    static extern void nvc_setValues(IntPtr nvcMain, bool harvest, bool stoneMask, double micVolume,
                                     double simpleAlpha, double simplePitchMul, double simplePitchAdd, double volume);

    [DllImport(NVC_DLL_NAME, EntryPoint = "nvc_startMainThread")]
    static extern void nvc_startMainThread(IntPtr nvcMain);

    [DllImport(NVC_DLL_NAME, EntryPoint = "nvc_setFrame")]
    static extern void nvc_setFrame(IntPtr nvcMain, double[] data, int length);

    [DllImport(NVC_DLL_NAME, EntryPoint = "nvc_resultCount")]
    static extern int nvc_resultCount(IntPtr nvcMain);

    [DllImport(NVC_DLL_NAME, EntryPoint = "nvc_getResult")]
    static extern int nvc_getResult(IntPtr nvcMain, double[] data, int length);

    [DllImport(NVC_DLL_NAME, EntryPoint = "nvc_dispose")]
    static extern void nvc_dispose(IntPtr nvcMain);

    [DllImport(NVC_DLL_NAME, EntryPoint = "nvc_execMainAll")]
    static extern void nvc_execMainAll(IntPtr nvcMain);

    /// <summary>
    /// Before SetFrame has started the realtime thread, setting a value only stores it; SetFrame
    /// sends the stored three on its first call, and after that each setter resends all three.
    /// </summary>
    public double PitchMul {
      get {
        return pitchMul_;
      }
      set {
        pitchMul_ = value;
        if (realtimeIsStarted_) {
          nvc_setValues(nvcMain_, false, true, 1.0, alpha_, pitchMul_, pitchAdd_, 1.0);
        }
      }
    }
    public double PitchAdd {
      get {
        return pitchAdd_;
      }
      set {
        pitchAdd_ = value;
        if (realtimeIsStarted_) {
          nvc_setValues(nvcMain_, false, true, 1.0, alpha_, pitchMul_, pitchAdd_, 1.0);
        }
      }
    }
    public double Alpha {
      get {
        return alpha_;
      }
      set {
        alpha_ = value;
        if (realtimeIsStarted_) {
          nvc_setValues(nvcMain_, false, true, 1.0, alpha_, pitchMul_, pitchAdd_, 1.0);
        }
      }
    }
    /// <summary>
    /// Becomes true only at the end of init, after both frequencies are accepted and nvc_init has
    /// run; with an unsupported frequency it stays false.
    /// </summary>
    public bool InitIsFinished { get; private set; } = false;
    private double pitchMul_ = 1.0, pitchAdd_ = 0, alpha_ = 0.466;

    private string dirPath_;
    /// <summary>
    /// Resampler handles keyed by a two-digit ratio code, e.g. 21 halves and 23 multiplies by 3/2.
    /// A key is created once and then reused, so 21 serves both a 48000 Hz input and a 44100 Hz
    /// output.
    /// </summary>
    private Dictionary<int, IntPtr> sptkSampling_ = new Dictionary<int, IntPtr>();
    /// <summary>
    /// Stay -1 until init, so convertFrequency and outputConvertFrequency fall to their default
    /// branch and pass samples through unchanged.
    /// </summary>
    private int inputFrequency_ = -1, outputFrequency_ = -1;
    private bool realtimeIsStarted_ = false;
    private IntPtr nvcMain_ = IntPtr.Zero;
    /// <summary>
    /// Converted output at the output rate, appended by mainTask and removed from the front by
    /// GetResult.
    /// </summary>
    private List<float> results_ = new List<float>();

    /// <summary>
    /// Execute Coroutine.
    /// If StreamingAssets are in an Android apk, you need to expand while running.
    /// </summary>
    public System.Collections.IEnumerator InitCoroutine(int inputFrequency, int outputFrequency) {
      var path = Application.streamingAssetsPath;
      // A URL-style path can't be read with file APIs, so the coefficient files this rate pair
      // needs are downloaded and written to the temporary cache, where init finds them through
      // dirPath_.
      if (path.Contains("://")) {
        List<string> fileList = new List<string>();
        switch (inputFrequency) {
          case 16000:
            fileList.Add("lpfcoef.2to3s");
            break;
          case 48000:
            fileList.Add("lpfcoef.2to1");
            break;
          case 44100:
            fileList.Add("lpfcoef.7to4");
            fileList.Add("lpfcoef.3to5");
            break;
          case 24000:
            break;
          default:
            // An unsupported input rate ends the coroutine here without calling init, so nothing
            // is logged and InitIsFinished stays false.
            yield break;
        }
        switch (outputFrequency) {
          case 16000:
            fileList.Add("lpfcoef.3to2");
            break;
          case 44100:
            fileList.Add("lpfcoef.5to7");
            fileList.Add("lpfcoef.4to5");
            fileList.Add("lpfcoef.4to3");
            fileList.Add("lpfcoef.2to1");
            break;
          case 24000:
          case 48000:
            break;
          // The same holds for the output rate; 24000 and 48000 need no file because
          // outputConvertFrequency passes 24000 through and builds 48000 with upSampling12.
          default:
            yield break;
        }
        dirPath_ = Application.temporaryCachePath + "/EasyVC";
        if (!System.IO.Directory.Exists(dirPath_)) {
          System.IO.Directory.CreateDirectory(dirPath_);
        }
        foreach (var file in fileList) {
          using (UnityWebRequest webRequest = UnityWebRequest.Get(path + "/EasyVC/" + file)) {
            yield return webRequest.SendWebRequest();
            System.IO.File.WriteAllBytes(dirPath_ + "/" + file, webRequest.downloadHandler.data);
          }
        }
        init(inputFrequency, outputFrequency);
        foreach (var file in fileList) {
          System.IO.File.Delete(dirPath_ + "/" + file);
        }
      } else {
        dirPath_ = Application.streamingAssetsPath + "/EasyVC";
        init(inputFrequency, outputFrequency);
      }
    }

    /// <summary>
    /// Execute the asynchronous method.
    /// </summary>
    public async System.Threading.Tasks.Task InitAsync(int inputFrequency, int outputFrequency) {
      // Init can return before initialization ends, so this polls every millisecond; with an
      // unsupported frequency InitIsFinished never turns true and the wait does not end.
      Init(inputFrequency, outputFrequency);
      while (!InitIsFinished) {
        await System.Threading.Tasks.Task.Delay(1);
      }
    }

    /// <summary>
    /// Initialize
    /// </summary>
    public void Init(int inputFrequency, int outputFrequency) {
      // On the URL-style path the work runs as InitCoroutine on a temporary GameObject that
      // EasyVCCoroutine destroys when done, so Init returns at once and callers must check
      // InitIsFinished.
      if (Application.streamingAssetsPath.Contains("://")) {
        // Execute the coroutine.
        var gameObj = new GameObject("EasyVC Init");
        var coroutine = gameObj.AddComponent<EasyVCCoroutine>();
        coroutine.ExecCoroutine = InitCoroutine(inputFrequency, outputFrequency);
      } else {
        dirPath_ = Application.streamingAssetsPath + "/EasyVC";
        init(inputFrequency, outputFrequency);
      }
    }
    /// <summary>
    /// Each input case sets up its own filter and jumps to case 24000, which sets up the output
    /// side; a 24000 Hz input needs no filter. E.g. 44100 in and 44100 out create handles 74, 35,
    /// 57, 45, 43 and 21.
    /// </summary>
    private void init(int inputFrequency, int outputFrequency) {
      inputFrequency_ = inputFrequency;
      outputFrequency_ = outputFrequency;
      switch (inputFrequency) {
        case 16000:
          sptk_setLIB_us(dirPath_);
          if (!sptkSampling_.ContainsKey(23)) {
            sptkSampling_[23] = sptk_us_init("23S");
          }
          goto case 24000;
        case 48000:
          sptk_setLIB_ds(dirPath_);
          if (!sptkSampling_.ContainsKey(21)) {
            sptkSampling_[21] = sptk_ds_init(21);
          }
          goto case 24000;
        case 44100:
          sptk_setLIB_ds(dirPath_);
          sptk_setLIB_us(dirPath_);
          if (!sptkSampling_.ContainsKey(74)) {
            sptkSampling_[74] = sptk_ds_init(74);
          }
          if (!sptkSampling_.ContainsKey(35)) {
            sptkSampling_[35] = sptk_us_init("35");
          }
          goto case 24000;
        case 24000:
          switch (outputFrequency) {
            case 16000:
              sptk_setLIB_ds(dirPath_);
              if (!sptkSampling_.ContainsKey(32)) {
                sptkSampling_[32] = sptk_ds_init(32);
              }
              break;
            case 44100:
              sptk_setLIB_ds(dirPath_);
              sptk_setLIB_us(dirPath_);
              if (!sptkSampling_.ContainsKey(57)) {
                sptkSampling_[57] = sptk_us_init("57");
              }
              if (!sptkSampling_.ContainsKey(45)) {
                sptkSampling_[45] = sptk_us_init("45");
              }
              if (!sptkSampling_.ContainsKey(43)) {
                sptkSampling_[43] = sptk_ds_init(43);
              }
              if (!sptkSampling_.ContainsKey(21)) {
                sptkSampling_[21] = sptk_ds_init(21);
              }
              break;
            case 24000:
            case 48000:
              break;
            default:
              // An unsupported output rate returns before nvc_init, leaving any input handle
              // already created in sptkSampling_ for Dispose to release.
              Debug.LogError("frequency (" + outputFrequency.ToString() + ") is not supported.");
              return;
          }
          nvcMain_ = nvc_init();
          InitIsFinished = true;
          break;
        default:
          Debug.LogError("frequency (" + inputFrequency.ToString() + ") is not supported.");
          break;
      }
    }

    public EasyVCMain() {
    }

    public EasyVCMain(int inputFrequency, int outputFrequency) {
      Init(inputFrequency, outputFrequency);
    }

    /// <summary>
    /// Brings input to 24000 Hz. Each buffer is the ratio times the length plus one, and only the
    /// count the native call returns is kept; e.g. 480 samples at 48000 Hz get a 241-slot buffer
    /// and come back as 240.
    /// </summary>
    private double[] convertFrequency(double[] singleSamples) {
      switch (inputFrequency_) {
        case 16000: {
            var result = new double[singleSamples.Length * 3 / 2 + 1];
            int convertLength = sptk_us_exec(sptkSampling_[23], singleSamples, singleSamples.Length, result);
            double[] converted = new double[convertLength];
            Array.Copy(result, converted, convertLength);
            return converted;
          }
        case 48000: {
            var result = new double[singleSamples.Length / 2 + 1];
            int convertLength = sptk_ds_exec(sptkSampling_[21], singleSamples, singleSamples.Length, result);
            double[] converted = new double[convertLength];
            Array.Copy(result, converted, convertLength);
            return converted;
          }
        // Three steps, 4/7, 5/3 and 4/7 again with the same 74 handle, alternating between two
        // buffers: 441 samples become 252, then 420, then 240. Both buffers hold length×5/3+1,
        // more than any intermediate.
        case 44100: {
            var result = new double[singleSamples.Length * 5 / 3 + 1];
            var result2 = new double[singleSamples.Length * 5 / 3 + 1];
            var convertLength = sptk_ds_exec(sptkSampling_[74], singleSamples, singleSamples.Length, result);
            convertLength = sptk_us_exec(sptkSampling_[35], result, convertLength, result2);
            convertLength = sptk_ds_exec(sptkSampling_[74], result2, convertLength, result);
            double[] converted = new double[convertLength];
            Array.Copy(result, converted, convertLength);
            return converted;
          }
        // A 24000 Hz input, or an instance that was never initialized, passes through unchanged.
        default:
          return singleSamples;
      }
    }

    /// <summary>
    /// Perform a voice conversion by specifying all the samples.
    /// Run asynchronously from the main thread.
    /// </summary>
    public float[] ExecAll(float[] samples) {
      if (!InitIsFinished) {
        Debug.LogError("EasyVCMain initialization is not finished.");
        return null;
      }
      double[] allData = new double[samples.Length];
      for (int i = 0; i < samples.Length; i++) {
        allData[i] = samples[i];
      }

      var converted = convertFrequency(allData);

      // harvest is true only here, for whole-clip conversion; the parameters are read from the
      // properties at this call.
      nvc_setValues(nvcMain_, true, true, 1.0, Alpha, PitchMul, PitchAdd, 1.0);
      nvc_setFrame(nvcMain_, converted, converted.Length);
      nvc_execMainAll(nvcMain_);

      // Reads every result the converter holds after execMainAll, then resamples it to the output
      // rate.
      double[] retAll = new double[nvc_resultCount(nvcMain_)];
      nvc_getResult(nvcMain_, retAll, retAll.Length);
      int convertLength;
      var convertRet = outputConvertFrequency(retAll, out convertLength);
      var result = new float[convertLength];
      for (int i = 0; i < result.Length; i++) {
        result[i] = (float)convertRet[i];
      }
      return result;
    }

    /// <summary>
    /// Perform a voice conversion by specifying all the samples.
    /// Execute the asynchronous method.
    /// </summary>
    public async System.Threading.Tasks.Task<float[]> ExecAllAsync(float[] samples) {
      // Waits for init, then runs the blocking ExecAll on the thread pool.
      while (!InitIsFinished) {
        await System.Threading.Tasks.Task.Delay(1);
      }
      return await System.Threading.Tasks.Task.Run(() => {
        return ExecAll(samples);
      });
    }

    /// <summary>
    /// Voice conversion with SetFrame and GetResult not using AudioSource.OnAudioFilterRead or AudioClip.OnAudioRead.
    /// Set the wave data with SetFrame (corresponding to 10ms), and after voice conversion is often done, get the wave data with GetResult.
    /// I might get a conversion result back after a little delay.
    /// </summary>
    public void SetFrame(float[] samples) {
      // Frames that arrive before init are dropped without any log, unlike ExecAll.
      if (!InitIsFinished) {
        return;
      }
      // The first frame starts the native thread and sends the stored parameters; later changes go
      // through the property setters.
      if (!realtimeIsStarted_) {
        nvc_startMainThread(nvcMain_);
        nvc_setValues(nvcMain_, false, true, 1.0, alpha_, pitchMul_, pitchAdd_, 1.0);
        realtimeIsStarted_ = true;
      }
      double[] allData = new double[samples.Length];
      for (int i = 0; i < samples.Length; i++) {
        allData[i] = samples[i];
      }

      var converted = convertFrequency(allData);

      nvc_setFrame(nvcMain_, converted, converted.Length);
      // Results are collected only here, so the queue GetResult reads grows only while SetFrame
      // keeps being called.
      mainTask();
    }
    private int getResultCount() {
      if (!InitIsFinished || !realtimeIsStarted_) {
        return 0;
      }
      return nvc_resultCount(nvcMain_);
    }
    /// <summary>
    /// A size of 0 or less means take everything. The count must be strictly greater than size, so
    /// with nothing ready it returns null, and with size 0 and 300 ready it reads all 300.
    /// </summary>
    private double[] getResult(int size = -1) {
      if (size <= 0) {
        size = 0;
      }
      if (!InitIsFinished || !realtimeIsStarted_ || getResultCount() <= size) {
        return null;
      }
      if (size <= 0) {
        size = getResultCount();
      }
      double[] ret = new double[size];
      nvc_getResult(nvcMain_, ret, ret.Length);
      return ret;
    }
    /// <summary>
    /// Doubles the rate by repeating each sample: [a, b] becomes [a, a, b, b]; size limits how many
    /// inputs are used.
    /// </summary>
    private double[] upSampling12(double[] singleSamples, int size = -1) {
      if (size <= 0) {
        size = singleSamples.Length;
      }
      var ret = new double[size * 2];
      for (int i = 0; i < size; i++) {
        ret[i * 2] = singleSamples[i];
        ret[i * 2 + 1] = singleSamples[i];
      }
      return ret;
    }
    /// <summary>
    /// Turns the 24000 Hz converter output into the output rate and reports the valid count in
    /// convertLength, which callers must use instead of the array length.
    /// </summary>
    private double[] outputConvertFrequency(double[] singleSamples, out int convertLength) {
      switch (outputFrequency_) {
        case 16000: {
            // Downsamples by 2/3 with handle 32; 240 samples get a 161-slot buffer.
            var result = new double[singleSamples.Length * 2 / 3 + 1];
            convertLength = sptk_ds_exec(sptkSampling_[32], singleSamples, singleSamples.Length, result);
            double[] converted = new double[convertLength];
            Array.Copy(result, converted, convertLength);
            return converted;
          }
        case 48000: {
            double[] converted = upSampling12(singleSamples);
            convertLength = converted.Length;
            return converted;
          }
        case 44100: {
            // Each buffer holds (n+1)×98/20, above the largest intermediate: for n=240 that is
            // 1180 slots, while the chain runs 480, 672, 940, 1175, 881 and 440.
            var result = new double[(singleSamples.Length + 1) * 7 * 7 * 2 / 20];
            var result2 = new double[(singleSamples.Length + 1) * 7 * 7 * 2 / 20];
            // Lengths are tracked from the stated ratios, not from native return values:
            // 24000×2×7/5×7/5×5/4×3/4/2 ≈ 44100, e.g. 240 becomes 440.
            singleSamples = upSampling12(singleSamples);
            convertLength = singleSamples.Length;
            sptk_us_exec(sptkSampling_[57], singleSamples, convertLength, result);
            convertLength = convertLength * 7 / 5;
            sptk_us_exec(sptkSampling_[57], result, convertLength, result2);
            convertLength = convertLength * 7 / 5;
            sptk_us_exec(sptkSampling_[45], result2, convertLength, result);
            convertLength = convertLength * 5 / 4;
            sptk_ds_exec(sptkSampling_[43], result, convertLength, result2);
            convertLength = convertLength * 3 / 4;
            sptk_ds_exec(sptkSampling_[21], result2, convertLength, result);
            convertLength = convertLength / 2;
            // The returned array is the whole buffer, longer than the valid part; only the first
            // convertLength samples are meaningful.
            return result;
          }
        default:
          convertLength = singleSamples.Length;
          return singleSamples;
      }
    }
    /// <summary>
    /// Pulls every ready native result, resamples it and appends only the valid samples to
    /// results_.
    /// </summary>
    private void mainTask() {
      double[] result = getResult();
      if (result == null || result.Length == 0) {
        return;
      }
      int convertLength;
      var convertRet = outputConvertFrequency(result, out convertLength);
      for (int i = 0; i < convertLength; i++) {
        results_.Add((float)convertRet[i]);
      }
    }

    /// <summary>
    /// Get the sample count.
    /// </summary>
    public int GetResultCount() {
      // Counts converted output-rate samples waiting in results_, not samples still inside the
      // native converter.
      return results_.Count;
    }

    /// <summary>
    /// Get the number of specified samples.
    /// If the current sample count is less, null is returned.
    /// </summary>
    public float[] GetResult(int size = -1) {
      // A size of 0 or less takes the whole queue. Returned samples are removed: with 500 queued
      // and size 480, 480 come back and 20 stay for the next call.
      if (size <= 0) {
        size = results_.Count;
      }
      if (size > results_.Count || results_.Count <= 0) {
        return null;
      }
      var ret = results_.GetRange(0, size).ToArray();
      results_.RemoveRange(0, size);
      return ret;
    }

    /// <summary>
    /// Get the specified number of samples, or if there are not enough samples, wait and get them.
    /// Execute the asynchronous method.
    /// </summary>
    public async System.Threading.Tasks.Task<float[]> GetResultAsync(int size = -1) {
      // Polls every millisecond; the queue grows only from SetFrame, so this waits until other
      // code feeds enough frames.
      var ret = GetResult(size);
      while (ret == null || ret.Length == 0) {
        await System.Threading.Tasks.Task.Delay(1);
        ret = GetResult(size);
      }
      return ret;
    }

    /// <summary>
    /// Release DLL.
    /// </summary>
    public void Dispose() {
      foreach (KeyValuePair<int, IntPtr> kvp in sptkSampling_) {
        // A first digit above the second marks a downsampler: 21, 32, 43 and 74 go to
        // sptk_ds_dispose, and 23, 35, 45 and 57 go to sptk_us_dispose.
        if ((kvp.Key / 10) > (kvp.Key % 10)) {
          sptk_ds_dispose(kvp.Value);
        } else {
          sptk_us_dispose(kvp.Value);
        }
      }
      sptkSampling_.Clear();
      // Clearing the dictionary and zeroing nvcMain_ means a second call releases nothing.
      if (nvcMain_ != IntPtr.Zero) {
        nvc_dispose(nvcMain_);
        nvcMain_ = IntPtr.Zero;
      }
    }
  }
}

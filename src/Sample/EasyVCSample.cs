/*
 * Sample scene scripts: one starts the MLAPI NetworkManager as host or client, one ties a
 * microphone dropdown, pitch sliders and preset buttons to an EasyVCLocal and an EasyVCMicrophone,
 * and one mirrors a slider into an input field in both directions. The preset buttons change only
 * the sliders, not the components directly.
 */
using System.Collections;
using EasyVC;
using MLAPI;
using UnityEngine;
using UnityEngine.UI;

namespace EasyVC.Sample {
  public class EasyVCMLAPIStart : MonoBehaviour {
    public bool IsHost;

    private void Start() {
      if (IsHost) {
        NetworkManager.Singleton.StartHost();
      } else {
        NetworkManager.Singleton.StartClient();
      }
    }
  }

  public class EasyVCMicUI : MonoBehaviour {
    public EasyVCLocal EasyVCComponent;
    public EasyVCMicrophone MicrophoneComponent;
    public Slider PitchMulSlider;
    public Slider PitchAddSlider;
    public Slider AlphaSlider;
    public Dropdown MicDeviceDropdown;

    private IEnumerator Start() {
      foreach (string dev in Microphone.devices) {
        Dropdown.OptionData data = new Dropdown.OptionData();
        data.text = dev;
        MicDeviceDropdown.options.Add(data);
      }
      // Options follow the order of Microphone.devices, which ChangeMicDevice relies on to map an
      // index back to a device name.
      MicDeviceDropdown.value = 0;
      // With no microphone, the caption and the device name are left as they are.
      if (Microphone.devices.Length > 0) {
        MicDeviceDropdown.captionText.text = Microphone.devices[0];
        MicrophoneComponent.MicDeviceName = Microphone.devices[0];
      }
      yield break;
    }

    public void ChangePitchMul(float val) {
      EasyVCComponent.PitchMul = val;
    }

    public void ChangePitchAdd(float val) {
      EasyVCComponent.PitchAdd = val;
    }

    public void ChangeAlpha(float val) {
      EasyVCComponent.Alpha = val;
    }

    public void ClickDefault() {
      PitchMulSlider.value = 1;
      PitchAddSlider.value = 0;
      AlphaSlider.value = 0.466f;
    }

    public void ClickMaleToFemale() {
      PitchMulSlider.value = 3.5f;
      PitchAddSlider.value = 0;
      AlphaSlider.value = 0.6f;
    }

    public void ClickFemaleToMale() {
      PitchMulSlider.value = 0.5f;
      PitchAddSlider.value = 0;
      AlphaSlider.value = 0.35f;
    }

    public void ClickRobot() {
      PitchMulSlider.value = 0;
      PitchAddSlider.value = 200;
      AlphaSlider.value = 0.466f;
    }

    public void ChangeMicDevice(int index) {
      MicrophoneComponent.MicDeviceName = Microphone.devices[index];
    }

    public void ClickExit() {
      Application.Quit();
    }

    private void Update() {
      if (Input.GetKeyDown(KeyCode.Escape)) {
        ClickExit();
        return;
      }
    }
  }

  public class EasyVCSliderField : MonoBehaviour {
    public Slider TargetSlider;
    public InputField TargetInputField;
    public string Format = "0.000";

    private void Start() {
      SliderChanged(TargetSlider.value);
    }

    public void SliderChanged(float val) {
      // Format goes inside a composite format item: with "0.000", 0.4661 shows as "0.466".
      TargetInputField.text = string.Format("{0:" + Format + "}", val);
    }

    public void InputFieldChanged(string text) {
      float val;
      // Text that does not parse as a float leaves the slider unchanged.
      if (float.TryParse(text, out val)) {
        TargetSlider.value = val;
      }
    }
  }
}

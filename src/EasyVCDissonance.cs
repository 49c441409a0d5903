using UnityEngine;

namespace EasyVC {
  /// <summary>
  /// Voice conversion component with DissonanceVoip
  /// </summary>
  public class EasyVCDissonance : MonoBehaviour {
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
    /// Never assigned here, so Update and OnDestroy skip it while it stays null.
    /// </summary>
    private EasyVCMain easyVCMain_ = null;

    private void Start() {
    }

    private void Update() {
      // Parameters are pushed only after initialization has finished, since the native handle does
      // not exist before that.
      if (easyVCMain_ == null || !(easyVCMain_.InitIsFinished)) {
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

using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace EasyVC {
  /// <summary>
  /// Class for coroutine execution
  /// Create a GameObject and attaches the class.
  /// </summary>
  public class EasyVCCoroutine : MonoBehaviour {
    public IEnumerator ExecCoroutine { get; set; } = null;

    /// <summary>
    /// Waits each frame until a caller assigns ExecCoroutine, then runs it to completion and
    /// destroys its own GameObject, so the host object lives only as long as the work.
    /// </summary>
    private IEnumerator Start() {
      while (ExecCoroutine == null) {
        yield return null;
      }
      yield return ExecCoroutine;
      Destroy(gameObject);
    }
  }
}

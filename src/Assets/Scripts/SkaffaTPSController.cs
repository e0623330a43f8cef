using UnityEngine;

/// <summary>
/// Third-person camera controller; CameraSettingsMenu tunes these values
/// </summary>
public class SkaffaTPSController : MonoBehaviour
{
    /// <summary>
    /// Defaults the settings menu shows at start, such as Mouse Sensitivity: 2.00 and Lean Angle:
    /// 15°.
    /// </summary>
    public float mouseSensitivity = 2f;
    public float aimSensitivity = 1f;
    public float positionSmooth = 0.1f;
    public float aimPositionSmooth = 0.05f;
    public float springForce = 120f;
    public float recoilAmount = 0.5f;
    public float leanAngle = 15f;
}

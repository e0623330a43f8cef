/*
 * Links a pause panel of sliders to the public tuning fields of a SkaffaTPSController. At start
 * the sliders are loaded from the controller. After that, each slider change writes its value back
 * to the controller and refreshes its label. Escape shows or hides the panel, pausing time and
 * freeing the cursor while it is open. The controller reference must be resolved before any slider
 * handler runs, because every handler writes to it.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro; // Optioneel; gebruik normale Text als je geen TMP wilt

public class CameraSettingsMenu : MonoBehaviour
{
    public GameObject menuPanel; // Het paneel met sliders
    public SkaffaTPSController tpsController; // Jouw controller

    [Header("Sliders")]
    public Slider sensitivitySlider;
    public Slider aimSensitivitySlider;
    public Slider smoothingSlider;
    public Slider aimSmoothingSlider;
    public Slider springForceSlider;
    public Slider recoilAmountSlider;
    public Slider leanAngleSlider;

    [Header("Text Fields")]
    public TMP_Text sensitivityText;
    public TMP_Text aimSensitivityText;
    public TMP_Text smoothingText;
    public TMP_Text aimSmoothingText;
    public TMP_Text springForceText;
    public TMP_Text recoilAmountText;
    public TMP_Text leanAngleText;

    void Start()
    {
        // Falls back to a scene search when no controller is assigned in the inspector. If none
        // exists, Start returns before the sliders are loaded and before the panel is hidden.
        if (tpsController == null)
        {
            tpsController = FindObjectOfType<SkaffaTPSController>();
            if (tpsController == null)
            {
                Debug.LogError("[Settings] TPS Controller niet gevonden!");
                return;
            }
        }

        InitializeSliders();
        menuPanel.SetActive(false); // Start met verborgen menu
    }

    /// <summary>
    /// Copies the controller values into the sliders, then runs every handler once so the labels
    /// get written. A slider clamps to its own min and max, and UpdateAllTexts writes the slider
    /// values back. So a controller value outside a slider's range is replaced: a leanAngle of 20
    /// on a slider with max 15 leaves the controller at 15.
    /// </summary>
    void InitializeSliders()
    {
        // Stel huidige waarden in bij het opstarten
        sensitivitySlider.value = tpsController.mouseSensitivity;
        aimSensitivitySlider.value = tpsController.aimSensitivity;
        smoothingSlider.value = tpsController.positionSmooth;
        aimSmoothingSlider.value = tpsController.aimPositionSmooth;
        springForceSlider.value = tpsController.springForce;
        recoilAmountSlider.value = tpsController.recoilAmount;
        leanAngleSlider.value = tpsController.leanAngle;

        // Update de tekstlabels
        UpdateAllTexts();
    }

    void Update()
    {
        // Open/sluit het menu met ESC
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            ToggleMenu();
        }
    }

    /// <summary>
    /// Flips the panel, then derives everything else from its new state. Open sets timeScale to 0
    /// and frees the cursor; closed restores timeScale 1 and locks and hides the cursor. Update
    /// keeps polling Escape while paused because frame updates still run at timeScale 0.
    /// </summary>
    public void ToggleMenu()
    {
        menuPanel.SetActive(!menuPanel.activeSelf);

        // Pauzeer het spel als het menu open is
        Time.timeScale = menuPanel.activeSelf ? 0f : 1f;

        // Toon cursor als het menu open is
        if (menuPanel.activeSelf)
        {
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
        }
        else
        {
            Cursor.visible = false;
            Cursor.lockState = CursorLockMode.Locked;
        }
    }

    // Methoden om sliders te koppelen aan de controller
    public void OnSensitivityChanged(float value)
    {
        // Each handler takes the float that Slider.onValueChanged passes, writes it straight into
        // the controller field and formats its label. F2 gives two decimals, so 0.5 shows as 0.50.
        tpsController.mouseSensitivity = value;
        sensitivityText.text = $"Mouse Sensitivity: {value:F2}";
    }

    public void OnAimSensitivityChanged(float value)
    {
        tpsController.aimSensitivity = value;
        aimSensitivityText.text = $"Aim Sensitivity: {value:F2}";
    }

    public void OnSmoothingChanged(float value)
    {
        tpsController.positionSmooth = value;
        smoothingText.text = $"Camera Smoothing: {value:F2}";
    }

    public void OnAimSmoothingChanged(float value)
    {
        tpsController.aimPositionSmooth = value;
        aimSmoothingText.text = $"Aim Smoothing: {value:F2}";
    }

    public void OnSpringForceChanged(float value)
    {
        tpsController.springForce = value;
        // F0 rounds only the label; the controller keeps the unrounded value, so 412.6 is stored
        // as is but shows as 413.
        springForceText.text = $"Spring Force: {value:F0}";
    }

    public void OnRecoilAmountChanged(float value)
    {
        tpsController.recoilAmount = value;
        recoilAmountText.text = $"Recoil Amount: {value:F2}";
    }

    public void OnLeanAngleChanged(float value)
    {
        tpsController.leanAngle = value;
        leanAngleText.text = $"Lean Angle: {value:F0}°";
    }

    /// <summary>
    /// Reuses the change handlers to refresh the labels, which also writes each slider value back
    /// into the controller.
    /// </summary>
    void UpdateAllTexts()
    {
        OnSensitivityChanged(sensitivitySlider.value);
        OnAimSensitivityChanged(aimSensitivitySlider.value);
        OnSmoothingChanged(smoothingSlider.value);
        OnAimSmoothingChanged(aimSmoothingSlider.value);
        OnSpringForceChanged(springForceSlider.value);
        OnRecoilAmountChanged(recoilAmountSlider.value);
        OnLeanAngleChanged(leanAngleSlider.value);
    }
}

/*
 * Runs the camera settings menu in two ways: through Program.RunMenuScene, fed text lines and
 * returning what it printed each frame, or by building GameObjects by hand and stepping
 * Engine.Frame directly. The constructor redirects Console.Error to a StringWriter, so Debug
 * output can be asserted. Dispose calls Engine.Shutdown, which empties the static scene, so
 * components from one test cannot be found by FindObjectOfType in the next.
 */
using System;
using System.IO;
using TMPro;
using UnityEngine;
using Xunit;

public class MenuTests : IDisposable
{
    readonly StringWriter errors = new StringWriter();
    readonly TextWriter stderr = Console.Error;

    public MenuTests() => Console.SetError(errors);

    public void Dispose()
    {
        // Without this, the components of this test would stay in Engine's static list and reach
        // the next test's frames.
        Engine.Shutdown();
        Console.SetError(stderr);
    }

    /// <summary>The menu scene through Program, fed these lines; what it showed, a block a frame.</summary>
    static string[] Scene(string input)
    {
        var output = new StringWriter();
        Program.RunMenuScene(new StringReader(input), output);
        // Each printed block starts with "panel ", and RemoveEmptyEntries drops the empty piece
        // before the first block. Index 0 is the block shown before any input, and index n is the
        // block shown after the nth input line.
        return output.ToString().Split("panel ", StringSplitOptions.RemoveEmptyEntries);
    }

    [Fact]
    public void StartHidesThePanelAndShowsTheControllersValues()
    {
        // Dropping "\r" lets the expected "\n" text match on platforms whose line ending is
        // "\r\n".
        string start = Scene("")[0].Replace("\r", "");
        Assert.StartsWith("hidden | timeScale 1 |", start);
        // Labels show two decimals, except Spring Force, which is shown as a whole number, and
        // Lean Angle, which gets a degree sign.
        Assert.EndsWith("\n  Mouse Sensitivity: 2.00\n  Aim Sensitivity: 1.00\n  Camera Smoothing: 0.10\n  Aim Smoothing: 0.05\n" +
                        $"  Spring Force: 120\n  Recoil Amount: 0.50\n  Lean Angle: 15°\n  Version {Application.version} | Ready\n",
                        start);
    }

    [Fact]
    public void EscapeOpensAndClosesThePanel()
    {
        string[] frames = Scene("Escape\nEscape\n");
        Assert.StartsWith("shown | timeScale 0 | cursor visible, None", frames[1]);
        Assert.StartsWith("hidden | timeScale 1 | cursor hidden, Locked", frames[2]);
    }

    [Fact]
    public void SlidersSetTheControllerAndTheirLabels()
    {
        // Seven input lines, one per slider, so frames[7] is the block shown after the last
        // change.
        string[] frames = Scene("sensitivity 3.5\naimSensitivity 0.8\nsmoothing 0.25\naimSmoothing 0.15\nspringForce 200\nrecoilAmount 1.2\nleanAngle 30\n");
        var controller = UnityEngine.Object.FindObjectOfType<SkaffaTPSController>();
        // One tuple comparison checks all seven controller fields at once and reports them
        // together when any of them differs.
        Assert.Equal((3.5f, 0.8f, 0.25f, 0.15f, 200f, 1.2f, 30f), (controller.mouseSensitivity, controller.aimSensitivity, controller.positionSmooth,
                     controller.aimPositionSmooth, controller.springForce, controller.recoilAmount, controller.leanAngle));
        Assert.Contains("\n  Mouse Sensitivity: 3.50\n  Aim Sensitivity: 0.80\n  Camera Smoothing: 0.25\n  Aim Smoothing: 0.15\n" +
                        "  Spring Force: 200\n  Recoil Amount: 1.20\n  Lean Angle: 30°\n", frames[7].Replace("\r", ""));
    }

    [Fact]
    public void MissingControllerIsLoggedAndNothingThrows()
    {
        // No SkaffaTPSController exists in this scene.
        var menu = new GameObject("CameraSettings").AddComponent<CameraSettingsMenu>();
        menu.menuPanel = new GameObject("SettingsPanel");
        Engine.Frame();
        // Pressing Escape with no controller must neither throw nor add a second error, so exactly
        // one line is expected.
        Engine.Frame(KeyCode.Escape);
        Assert.Equal("[Settings] TPS Controller niet gevonden!", errors.ToString().Trim());
    }

    [Fact]
    public void EnhancedMenuShowsVersionStatusOptionsAndOverlay()
    {
        var menu = new GameObject("EnhancedMainMenu").AddComponent<EnhancedMainMenuManager>();
        // The chained assignment turns on both analytics and performance monitoring.
        menu.enableAnalytics = menu.enablePerformanceMonitoring = true;
        menu.versionText = new GameObject("VersionText").AddComponent<TextMeshProUGUI>();
        menu.statusText = new GameObject("StatusText").AddComponent<TextMeshProUGUI>();
        menu.loadingOverlay = new GameObject("LoadingOverlay");
        Engine.Frame();
        Assert.Equal(("Version " + Application.version, "Ready"), (menu.versionText.text, menu.statusText.text));
        // The test expects these four messages, in this order, from the first frame. Debug writes
        // to Console.Error, which the constructor has captured.
        Assert.Equal("[EnhancedMainMenuManager] No MainMenuManager found in scene!\n[EnhancedMainMenuManager] Performance monitoring enabled\n" +
                     "[EnhancedMainMenuManager] Analytics enabled\n[EnhancedMainMenuManager] Advanced graphics options enabled",
                     errors.ToString().Trim().Replace("\r", ""));

        // Both calls set activeSelf directly, so each assertion right after one of them sees the
        // new state.
        menu.ShowLoadingOverlay(false);
        Assert.False(menu.loadingOverlay.activeSelf);
        menu.ShowLoadingOverlay(true);
        Assert.True(menu.loadingOverlay.activeSelf);
        menu.UpdateStatus("Connecting");
        Assert.Equal("Connecting", menu.statusText.text);
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// The start: does what Unity does when it loads a scene. It creates the scene's GameObjects, adds the project's
/// components, sets the fields that the scene sets in the inspector, and runs the Unity stand-in's frames.
/// </summary>
public static class Program
{
    public static void Main(string[] args)
    {
        // "-scene" must be directly followed by "menu", compared case-sensitively:
        // {"-scene","menu"} gives index 0 and args[1] == "menu". A trailing "-scene", or any other
        // value after it, falls through to the server.
        int scene = Array.IndexOf(args, "-scene");
        if (scene >= 0 && scene + 1 < args.Length && args[scene + 1] == "menu")
        {
            RunMenuScene(Console.In, Console.Out);
            return;
        }

        new GameObject("SkaffaCityServer").AddComponent<SkaffaCityServer>();
        Engine.Run();
    }

    /// <summary>
    /// The client menu scene. Each input line is a KeyCode name (pressed for one frame) or "slider value" (a drag);
    /// after it a frame runs and what the screen shows is written out.
    /// </summary>
    public static void RunMenuScene(TextReader input, TextWriter output)
    {
        new GameObject("Player").AddComponent<SkaffaTPSController>();
        var menu = new GameObject("CameraSettings").AddComponent<CameraSettingsMenu>();
        menu.menuPanel = new GameObject("SettingsPanel");

        // Names match case-insensitively, so "SMOOTHING 0.5" finds the smoothing slider.
        var sliders = new Dictionary<string, Slider>(StringComparer.OrdinalIgnoreCase);
        Slider AddSlider(string name, UnityAction<float> onValueChanged)
        {
            var slider = new GameObject(name + "Slider").AddComponent<Slider>();
            slider.onValueChanged.AddListener(onValueChanged);
            // The indexer replaces any slider already stored under the same name, and the
            // assignment yields the new slider for the caller.
            return sliders[name] = slider;
        }
        TextMeshProUGUI AddText(string name) => new GameObject(name).AddComponent<TextMeshProUGUI>();

        menu.sensitivitySlider = AddSlider("sensitivity", menu.OnSensitivityChanged);
        menu.aimSensitivitySlider = AddSlider("aimSensitivity", menu.OnAimSensitivityChanged);
        menu.smoothingSlider = AddSlider("smoothing", menu.OnSmoothingChanged);
        menu.aimSmoothingSlider = AddSlider("aimSmoothing", menu.OnAimSmoothingChanged);
        menu.springForceSlider = AddSlider("springForce", menu.OnSpringForceChanged);
        menu.recoilAmountSlider = AddSlider("recoilAmount", menu.OnRecoilAmountChanged);
        menu.leanAngleSlider = AddSlider("leanAngle", menu.OnLeanAngleChanged);
        // The array fixes the order in which Show prints the labels, and each element also fills
        // the matching menu field.
        TMP_Text[] labels =
        {
            menu.sensitivityText = AddText("SensitivityText"),
            menu.aimSensitivityText = AddText("AimSensitivityText"),
            menu.smoothingText = AddText("SmoothingText"),
            menu.aimSmoothingText = AddText("AimSmoothingText"),
            menu.springForceText = AddText("SpringForceText"),
            menu.recoilAmountText = AddText("RecoilAmountText"),
            menu.leanAngleText = AddText("LeanAngleText"),
        };

        new GameObject("MainMenu").AddComponent<MainMenuManager>();
        var mainMenu = new GameObject("EnhancedMainMenu").AddComponent<EnhancedMainMenuManager>();
        mainMenu.versionText = AddText("VersionText");
        mainMenu.statusText = AddText("StatusText");
        mainMenu.loadingOverlay = new GameObject("LoadingOverlay");

        void Show()
        {
            // Time.timeScale and Cursor are global state, so this shows whatever the menu last set
            // them to.
            output.WriteLine($"panel {(menu.menuPanel.activeSelf ? "shown" : "hidden")} | timeScale {Time.timeScale} | " +
                             $"cursor {(Cursor.visible ? "visible" : "hidden")}, {Cursor.lockState}");
            foreach (var label in labels) output.WriteLine("  " + label.text);
            output.WriteLine($"  {mainMenu.versionText.text} | {mainMenu.statusText.text}");
        }

        // One frame runs before any input is read, so the first output is the scene's starting
        // state.
        Engine.Frame();
        Show();
        string line;
        while ((line = input.ReadLine()) != null)
        {
            // Runs of spaces collapse, so "smoothing   0.5" gives two words; tabs are not
            // separators.
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Invariant culture with NumberStyles.Float takes "0.5" in any locale, while "0,5"
            // fails to parse and the line falls to the hint.
            if (words.Length == 2 && sliders.TryGetValue(words[0], out var slider) &&
                float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
            {
                slider.value = value;
                Engine.Frame();
            }
            else if (words.Length == 1 && Enum.TryParse(words[0], out KeyCode key))
            {
                // The key counts as pressed for this single frame only. Enum.TryParse is
                // case-sensitive here, so "escape" fails, but a numeric string such as "27" parses
                // to that KeyCode value.
                Engine.Frame(key);
            }
            else
            {
                output.WriteLine($"? a KeyCode name (Escape) or one of {string.Join(", ", sliders.Keys)} and a value");
                // Skipping Show means an unrecognised line prints only the hint and runs no frame.
                continue;
            }
            Show();
        }
    }
}

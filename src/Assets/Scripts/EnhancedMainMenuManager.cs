/*
 * A Unity menu component that, on Start, looks up a MainMenuManager in the scene, warns if none
 * exists, then runs setup steps chosen by three inspector flags. Version and status text are
 * filled in whenever assigned, while the flagged steps only write log lines. Public methods let
 * other code toggle the loading overlay and replace the status text.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System;

public class EnhancedMainMenuManager : MonoBehaviour
{
    [Header("Enhanced Features")]
    public bool enableAnalytics = false;
    public bool enablePerformanceMonitoring = false;
    public bool enableAdvancedGraphics = true;
    
    [Header("UI Enhancement")]
    public GameObject loadingOverlay;
    public TextMeshProUGUI versionText;
    public TextMeshProUGUI statusText;
    
    // Reference to the existing MainMenuManager
    private MainMenuManager baseMainMenuManager;
    
    void Start()
    {
        // Find the existing MainMenuManager
        baseMainMenuManager = FindObjectOfType<MainMenuManager>();
        
        // A missing MainMenuManager only logs a warning; feature setup still runs.
        if (baseMainMenuManager == null)
        {
            Debug.LogWarning("[EnhancedMainMenuManager] No MainMenuManager found in scene!");
        }
        
        InitializeEnhancedFeatures();
    }
    
    /// <summary>
    /// The version display is set unconditionally, then flagged steps run in order: performance,
    /// analytics, graphics. With default flags only graphics runs.
    /// </summary>
    void InitializeEnhancedFeatures()
    {
        // Initialize version display
        SetupVersionDisplay();
        
        // Initialize performance monitoring if enabled
        if (enablePerformanceMonitoring)
        {
            SetupPerformanceMonitoring();
        }
        
        // Initialize analytics if enabled
        if (enableAnalytics)
        {
            SetupAnalytics();
        }
        
        // Setup advanced graphics options
        if (enableAdvancedGraphics)
        {
            SetupAdvancedGraphicsOptions();
        }
    }
    
    void SetupVersionDisplay()
    {
        if (versionText != null)
        {
            // Application.version comes from the player settings, so "1.0" shows as "Version 1.0".
            versionText.text = "Version " + Application.version;
        }
        
        if (statusText != null)
        {
            // "Ready" stays until UpdateStatus overwrites it.
            statusText.text = "Ready";
        }
    }
    
    void SetupPerformanceMonitoring()
    {
        Debug.Log("[EnhancedMainMenuManager] Performance monitoring enabled");
    }
    
    void SetupAnalytics()
    {
        Debug.Log("[EnhancedMainMenuManager] Analytics enabled");
    }
    
    void SetupAdvancedGraphicsOptions()
    {
        Debug.Log("[EnhancedMainMenuManager] Advanced graphics options enabled");
    }
    
    /// <summary>
    /// Shows/hides loading overlay
    /// </summary>
    public void ShowLoadingOverlay(bool show)
    {
        // An unassigned overlay makes this call do nothing.
        if (loadingOverlay != null)
        {
            loadingOverlay.SetActive(show);
        }
    }
    
    /// <summary>
    /// Updates status text
    /// </summary>
    public void UpdateStatus(string status)
    {
        // A null status argument is passed straight to the text component.
        if (statusText != null)
        {
            statusText.text = status;
        }
    }
}

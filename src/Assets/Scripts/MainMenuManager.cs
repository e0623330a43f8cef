using UnityEngine;

/// <summary>
/// The base main menu that EnhancedMainMenuManager builds on
/// </summary>
public class MainMenuManager : MonoBehaviour
{
}

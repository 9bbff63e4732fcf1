#nullable enable
using System.Collections;
using UnityEngine;

/// <summary>
/// "You won X coins" toast shown once on scene load when the wallet just credited winnings.
///
/// Wire: a child <see cref="amountText"/> plus an optional <see cref="fadeGroup"/> both under
/// <see cref="root"/>; <see cref="holdSeconds"/> and <see cref="fadeSeconds"/> control timing.
/// The toast stays invisible until a fresh credit lands.
/// </summary>
public class WinningsToast : MonoBehaviour
{
    [Tooltip("Root shown while the toast is visible. Defaults to this object's first child.")]
    [SerializeField] private GameObject root = null!;

    [Tooltip("Label that renders the amount.")]
    [SerializeField] private TMPro.TMP_Text amountText = null!;

    [SerializeField] private CanvasGroup fadeGroup = null!;
    [SerializeField] private float holdSeconds = 2.5f;
    [SerializeField] private float fadeSeconds = 0.35f;

    /// <summary>
    /// Hide the toast UI on scene load and check (after a wallet refresh) whether anything
    /// new landed; if so, render it for <see cref="holdSeconds"/> + <see cref="fadeSeconds"/>.
    /// </summary>
    private void OnEnable()
    {
        if (root != null)
        {
            // Hidden before any early return, so the toast stays invisible when nothing is shown.
            root.SetActive(false);
        }

        if (!LaravelSession.IsLoggedIn)
        {
            return;
        }

        // Winnings are only credited in online modes.
        if (!GlobalScript.CurrentGameMode.IsOnline())
        {
            return;
        }

        StartCoroutine(ShowIfUpCoroutine());
    }

    /// <summary>
    /// Refresh the wallet, then toast the difference against the pre-refresh balance.
    /// </summary>
    private IEnumerator ShowIfUpCoroutine()
    {
        // Read before the refresh so the delta counts only what that refresh credited. For
        // example, 1,000 then 1,250 gives 250.
        int before = Wallet.Coins;

        var refresh = WalletService.RefreshAsync();
        while (!refresh.IsCompleted)
        {
            yield return null;
        }

        int delta = Wallet.Coins - before;
        if (delta <= 0)
        {
            yield break;
        }

        // Show only a genuine credit; a negative or zero delta stays silent.
        yield return ShowCoroutine(delta);
    }

    private IEnumerator ShowCoroutine(int delta)
    {
        if (amountText != null)
        {
            // N0 adds group separators from the current culture. For example, 12500 becomes
            // "+12,500 coins" in en-US.
            amountText.text = string.Format("+{0:N0} coins", delta);
        }

        if (root != null)
        {
            root.SetActive(true);
        }

        if (fadeGroup != null)
        {
            // Reset to opaque because an earlier fade leaves alpha near zero.
            fadeGroup.alpha = 1f;
        }

        yield return new WaitForSeconds(holdSeconds);

        if (fadeGroup != null)
        {
            float elapsed = 0f;
            while (elapsed < fadeSeconds)
            {
                elapsed += Time.deltaTime;
                // The clamp keeps alpha within 0..1 when the last frame overshoots. With
                // fadeSeconds 0.35, elapsed 0.175 gives 0.5. A zero fadeSeconds skips the loop.
                fadeGroup.alpha = Mathf.Clamp01(1f - (elapsed / fadeSeconds));
                yield return null;
            }
        }

        if (root != null)
        {
            root.SetActive(false);
        }
    }
}

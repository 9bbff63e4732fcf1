/*
 * Frees unused assets, then loads NextScene in the background with activation held back, feeding
 * progress into a fill bar and a percentage label. The scene activates only after the bar has
 * drawn 100% for one frame.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class LoadingScreenController : MonoBehaviour
{
    /// <summary>
    /// This is static, so it can be assigned before this loading scene starts.
    /// </summary>
    public static string NextScene = "Map_2";
    [SerializeField] private Image barFilled;
    [SerializeField] private TMP_Text percentageText;

    IEnumerator Start()
    {
        SetProgress(0);
        yield return null;                       // let the first frame render

        yield return Resources.UnloadUnusedAssets();
        System.GC.Collect();
        SetProgress(0.1f);

        AsyncOperation op = SceneManager.LoadSceneAsync(NextScene);
        op.allowSceneActivation = false;

        // LoadSceneAsync reports 0..0.9; the last 10% is the activation itself
        while (op.progress < 0.9f)
        {
            // For example, a progress of 0.45 shows as 0.55, or 55%. The bar stays just under 100%
            // until the loop ends.
            SetProgress(0.1f + op.progress);
            yield return null;
        }

        SetProgress(1f);
        yield return null;                       // guarantee one 100% frame

        op.allowSceneActivation = true;
    }

    void SetProgress(float t)
    {
        if (barFilled) barFilled.fillAmount = t;
        if (percentageText) percentageText.text = Mathf.RoundToInt(t * 100f) + "%";
    }
}

using UnityEngine;
using UnityEngine.Events;

[RequireComponent(typeof(UnityEngine.UI.Toggle))]
public class ToggleCallbackScript : MonoBehaviour
{
    [Header("Toggle Callbacks")]
    [SerializeField] private UnityEvent onToggleOn;
    [SerializeField] private UnityEvent onToggleOff;
    
    [Header("SetActive of Game Objects according to Toggle Callbacks")]
    [SerializeField] private GameObject[] toggleGameObjects;

    [Header("Toggle Reference")]
    [SerializeField] private UnityEngine.UI.Toggle toggle;

    void Reset()
    {
        toggle = GetComponent<UnityEngine.UI.Toggle>();
    }

    private void Awake()
    {
        // The toggle must be assigned, normally by Reset when the component is added; Awake uses
        // it without a null check.
        toggle.onValueChanged.AddListener(OnToggleChanged);
    }

    /// <summary>
    /// Fires the on or off callbacks to match the toggle's new value and sets the
    /// listed GameObjects active to match it.
    /// </summary>
    private void OnToggleChanged(bool value)
    {
        // The callbacks fire before the objects are toggled, so a handler that runs on toggle-on
        // still sees those objects inactive.
        if(value)
            onToggleOn?.Invoke();
        else
            onToggleOff?.Invoke();
            
        if(toggleGameObjects.Length == 0)
            return;
            
        for (int i = 0; i < toggleGameObjects.Length; i++)
        {
            // Every listed object follows the toggle's value, and a null array element throws
            // here.
            toggleGameObjects[i].SetActive(value);
        }
    }
}

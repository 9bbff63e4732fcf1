/*
 * On a button click, shows the two dropdowns' selected indices in a text label, or an error when
 * the placeholder dropdown's value is -1 (nothing selected).
 */
using TMPro;
using UnityEngine;

public class DropdownSample : MonoBehaviour
{
    [SerializeField]
    TextMeshProUGUI text;
    [SerializeField]
    TMP_Dropdown dropdownWithoutPlaceholder;
    [SerializeField]
    TMP_Dropdown dropdownWithPlaceholder;

#pragma warning disable IDE0051
    public void OnButtonClick() => text.text = dropdownWithPlaceholder.value > -1 ? "Selected values:\n" + dropdownWithoutPlaceholder.value + " - " + dropdownWithPlaceholder.value : "Error: Please make a selection";
#pragma warning restore IDE0051
}

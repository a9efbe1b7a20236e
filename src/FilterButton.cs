/*
 * Bundles one filter button's UI objects with the filter type it stands for and whether it is on.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace AAABuildMenu;

public class FilterButton {
    public GameObject GameObject { get; set; }
    public Button Button { get; set; }
    public Image Background { get; set; }
    public TMP_Text Text { get; set; }
    public FilterType FilterType { get; set; }
    public bool IsActive { get; set; }
}

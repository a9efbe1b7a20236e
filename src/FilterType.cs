namespace AAABuildMenu;

/// <summary>
/// What a filter button filters by.
/// </summary>
public enum FilterType {
  All,
  CanCraft,
  MissingMaterials,
  Favorites,
  Recent
}

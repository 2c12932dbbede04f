/*
 * Two plain data holders describe a craftable recipe and its ingredients; every property is
 * settable, so whatever builds them must fill in the availability flags before CanCraft is read.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RuneStorage
{
internal sealed class RuneStorageCraftingIngredient
{
  internal string Identity { get; set; }
  internal string SharedName { get; set; }
  internal string DisplayName { get; set; }
  internal int WorldLevel { get; set; }
  internal int Required { get; set; }
  internal int Available { get; set; }
}

internal sealed class RuneStorageCraftingRecipe
{
  internal string Identity { get; set; }
  internal string DisplayName { get; set; }
  internal Sprite Icon { get; set; }
  internal int OutputAmount { get; set; }
  internal int RequiredStationLevel { get; set; }
  internal int NearbyStationLevel { get; set; }
  internal bool StationAvailable { get; set; }
  internal bool IngredientsAvailable { get; set; }
  internal bool OutputAvailable { get; set; }
  internal bool IsSupported { get; set; }
  internal string IngredientSummary { get; set; }
  internal string DisabledReason { get; set; }
  internal List<RuneStorageCraftingIngredient> Ingredients { get; set; }
  internal Recipe Recipe { get; set; }

  internal bool CanCraft
  {
    get
    {
      // Crafting is allowed only when all four flags are true; because each bool defaults to
      // false, a recipe whose flags were never set reports false.
      return IsSupported && StationAvailable && IngredientsAvailable && OutputAvailable;
    }
  }
}
}

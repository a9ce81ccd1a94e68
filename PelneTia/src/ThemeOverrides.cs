/*
 * Recolours a fixed list of brush resources in a WPF ResourceDictionary by key and leaves all
 * other resources alone. ApplyDarkMode names each key and its colour, and
 * UpdateSolidColorBrushColor finds the key, then either changes the brush in place or replaces it.
 */
using System;
using System.Linq;
using System.Windows;
using Newtonsoft.Json.Linq;
using PelneTia.Lib.Common;
using QuaroMex.Entities;
using QuaroMex.Lib;

namespace PelneTia
{
  public static class ThemeOverrides
  {
    public static void ApplyDarkMode(ResourceDictionary resources)
    {
      // A null dictionary is a no-op.
      if (resources == null) return;
      
      UpdateSolidColorBrushColor(resources, "WindowBackgroundBrush", System.Windows.Media.Color.FromRgb(0x1E, 0x1E, 0x1E));
      UpdateSolidColorBrushColor(resources, "UacHeaderBackgroundBrush", System.Windows.Media.Color.FromRgb(0x28, 0x28, 0x28));
      UpdateSolidColorBrushColor(resources, "SeparatorBrush", System.Windows.Media.Color.FromRgb(0x3D, 0x3D, 0x3D));
      UpdateSolidColorBrushColor(resources, "BodyTextBrush", System.Windows.Media.Color.FromRgb(0xF3, 0xF3, 0xF3));
      UpdateSolidColorBrushColor(resources, "SubtitleTextBrush", System.Windows.Media.Color.FromRgb(0xBB, 0xBB, 0xBB));
      UpdateSolidColorBrushColor(resources, "HeaderSubtitleBrush", System.Windows.Media.Color.FromRgb(0xBB, 0xBB, 0xBB));
      UpdateSolidColorBrushColor(resources, "TechnicianLinkBrush", System.Windows.Media.Color.FromRgb(0xCC, 0xCC, 0xCC));
      UpdateSolidColorBrushColor(resources, "DeniedBrush", System.Windows.Media.Color.FromRgb(0xFF, 0x6E, 0x6E));
      UpdateSolidColorBrushColor(resources, "SecondaryButtonBackgroundBrush", System.Windows.Media.Color.FromRgb(0x3D, 0x3D, 0x3D));
      UpdateSolidColorBrushColor(resources, "SecondaryButtonForegroundBrush", System.Windows.Media.Color.FromRgb(0xF3, 0xF3, 0xF3));
      UpdateSolidColorBrushColor(resources, "SecondaryButtonBorderBrush", System.Windows.Media.Color.FromRgb(0x66, 0x66, 0x66));
      UpdateSolidColorBrushColor(resources, "SecondaryButtonHoverBrush", System.Windows.Media.Color.FromRgb(0x4D, 0x4D, 0x4D));
      UpdateSolidColorBrushColor(resources, "SecondaryButtonPressedBrush", System.Windows.Media.Color.FromRgb(0x2D, 0x2D, 0x2D));
    }

    private static void UpdateSolidColorBrushColor(ResourceDictionary dict, string key, System.Windows.Media.Color color)
    {
      // Only SolidColorBrush entries are changed; a key at this level holding another type is left
      // alone, and the merged dictionaries are not searched for it.
      if (dict.Contains(key) && dict[key] is System.Windows.Media.SolidColorBrush brush)
      {
        // Frozen WPF brushes cannot be modified, so a new brush is stored under the key instead.
        // Anything still holding the old frozen instance keeps the old colour.
        if (!brush.IsFrozen)
        {
          brush.Color = color;
        }
        else
        {
          dict[key] = new System.Windows.Media.SolidColorBrush(color);
        }
      }
      else
      {
        // If the key is not at this level, every merged dictionary is searched recursively, so a
        // key present in several of them is updated in each.
        foreach (ResourceDictionary merged in dict.MergedDictionaries)
        {
          UpdateSolidColorBrushColor(merged, key, color);
        }
      }
    }
  }
}

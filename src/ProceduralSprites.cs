using System;
using UnityEngine;

namespace AAABuildMenu;

/// <summary>
/// Shapes drawn in white on a transparent size×size texture, tinted by the Image that shows them.
/// Border and RoundedRect carry a nine-slice border, since they are drawn as sliced images.
/// </summary>
public static class ProceduralSprites {
  public static Sprite Border(int size, int thickness) {
    return Draw(size, thickness,
        (x, y) => x < thickness || y < thickness || x >= size - thickness || y >= size - thickness);
  }

  public static Sprite RoundedRect(int size, int radius) {
    return Draw(size, radius, (x, y) => {
      // Inside when within the radius of the inner rectangle, so the corners come out round.
      float dx = Math.Max(Math.Max(radius - (x + 0.5f), x + 0.5f - (size - radius)), 0f);
      float dy = Math.Max(Math.Max(radius - (y + 0.5f), y + 0.5f - (size - radius)), 0f);
      return dx * dx + dy * dy <= radius * radius;
    });
  }

  /// <summary>A star with its first tip up; the valleys sit at innerRatio of the outer radius.</summary>
  public static Sprite Star(int size, int points, float innerRatio) {
    double half = Math.PI / points;
    return Draw(size, 0, (x, y) => {
      double px = (x + 0.5) / size * 2 - 1, py = (y + 0.5) / size * 2 - 1;
      double d = Math.Sqrt(px * px + py * py);
      if (d > 1) return false;
      // Fold the angle into half a tip, then test the point against the edge from tip to valley.
      double a = ((Math.Atan2(px, py) % (2 * half)) + 2 * half) % (2 * half);
      if (a > half) a = 2 * half - a;
      double vx = innerRatio * Math.Cos(half) - 1, vy = innerRatio * Math.Sin(half);
      double qx = d * Math.Cos(a) - 1, qy = d * Math.Sin(a);
      return vx * qy - vy * qx >= 0;
    });
  }

  private static Sprite Draw(int size, float border, Func<int, int, bool> inside) {
    Texture2D texture = new(size, size);
    Color[] pixels = new Color[size * size];
    for (int y = 0; y < size; y++) {
      for (int x = 0; x < size; x++) {
        pixels[y * size + x] = inside(x, y) ? Color.white : Color.clear;
      }
    }
    texture.SetPixels(pixels);
    texture.Apply();
    return Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f, 0,
        SpriteMeshType.FullRect, new Vector4(border, border, border, border));
  }
}

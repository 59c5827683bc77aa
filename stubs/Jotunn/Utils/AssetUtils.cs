// Stand-in for Jotunn's AssetUtils (loading images from files as sprites).
using System.IO;
using UnityEngine;

namespace Jotunn.Utils
{
    public static class AssetUtils
    {
        /// <summary>A sprite of the image file; null when the file is missing or is no image.</summary>
        public static Sprite LoadSpriteFromFile(string spritePath)
        {
            if (string.IsNullOrEmpty(spritePath) || !File.Exists(spritePath)) return null;
            var texture = new Texture2D(2, 2);
            if (!texture.LoadImage(File.ReadAllBytes(spritePath))) return null;
            texture.name = Path.GetFileNameWithoutExtension(spritePath);
            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f));
            sprite.name = texture.name;
            return sprite;
        }
    }
}

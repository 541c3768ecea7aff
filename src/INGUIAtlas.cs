/*
 * Declares an atlas contract. It holds a sprite material, a texture, a pixel size and a
 * UISpriteData list with lookup by name. Sprite names can be listed with or without a match
 * filter. It also has a replacement atlas, a References check between atlases, and change marking
 * and alphabetical sorting.
 */
using System.Collections.Generic;
using UnityEngine;

public interface INGUIAtlas
{
	Material spriteMaterial { get; set; }

	List<UISpriteData> spriteList { get; set; }

	Texture texture { get; }
	float pixelSize { get; set; }
	bool premultipliedAlpha { get; }
	INGUIAtlas replacement { get; set; }
	UISpriteData GetSprite(string name);
    BetterList<string> GetListOfSprites();
    BetterList<string> GetListOfSprites(string match);
    bool References(INGUIAtlas atlas);
    void MarkAsChanged();
    void SortAlphabetically();
}

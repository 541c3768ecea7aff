// Stand-in for NGUI: BetterList<T> and UISpriteData, named only by src/INGUIAtlas.cs (no members used).
public class BetterList<T>
{
}

public class UISpriteData
{
}

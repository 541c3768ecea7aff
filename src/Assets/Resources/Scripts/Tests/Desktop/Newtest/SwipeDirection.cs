/// <summary>
/// The four directions a swipe can be recognised as.
/// </summary>
public enum SwipeDirection
{
    Up,
    Down,
    Left,
    Right
}

// One swipe as the swipe handlers receive it.
public class SwipeData
{
    public SwipeDirection Direction;
}

// Swipe state shared by the handlers: false once a swipe has been handled.
public static class SwipeDetector
{
    public static bool canDetect = true;
}

/*
 * Keeps one of five phone screens active at a time. Setting CurrentState re-runs Display for every
 * panel, activating the one that matches and deactivating the rest. Awake publishes the instance
 * in self. Init applies the Connection state, since before that currentState is already Connection
 * (the enum's zero) but the panels have not been touched. Update then follows CoreDesktop's
 * connection flag frame by frame.
 */
using UnityEngine;

// The phone screens: one panel per state is shown; the connection and device panels follow the connection.
public class CurrentStateManager : MonoBehaviour
{
    public enum ScreenState
    {
        Connection,
        SelectedDevice,
        NewTest,
        Options,
        Details
    }

    public static CurrentStateManager self;

    public GameObject connection;
    public GameObject selectedDevice;
    public GameObject newTest;
    public GameObject options;
    public GameObject details;

    private ScreenState currentState;

    public ScreenState CurrentState
    {
        get { return currentState; }
        set
        {
            currentState = value;
            Display(connection, ScreenState.Connection);
            Display(selectedDevice, ScreenState.SelectedDevice);
            Display(newTest, ScreenState.NewTest);
            Display(options, ScreenState.Options);
            Display(details, ScreenState.Details);
        }
    }

    void Awake()
    {
        self = this;
    }

    public void Init()
    {
        CurrentState = ScreenState.Connection;
    }

    void Update()
    {
        if (CoreDesktop.Self == null)
            return;
        bool connected = CoreDesktop.Self.isConnected;
        // Only these two moves are automatic; a disconnect while on NewTest, Options or Details
        // leaves that screen up.
        if (connected && currentState == ScreenState.Connection)
            CurrentState = ScreenState.SelectedDevice;
        else if (!connected && currentState == ScreenState.SelectedDevice)
            CurrentState = ScreenState.Connection;
    }

    private void Display(GameObject screen, ScreenState state)
    {
        // A null panel is skipped, so a scene may leave any screen unassigned.
        if (screen != null)
            screen.SetActive(currentState == state);
    }
}

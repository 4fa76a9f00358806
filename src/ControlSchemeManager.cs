/*
 * Keeps the list of control schemes, the one active scheme, and at most one live edit session
 * (editInstance), which Practice, BeginAddControl and SettingsMap create, Update ticks each frame,
 * and mode-change or completion events dispose. It registers with EventsManager in Start and
 * unregisters in OnDestroy. Device connect or disconnect changes and API server live changes are
 * passed to every scheme through HandleDeviceStateChange. The active choice is stored in each
 * scheme's lastSelected flag, which RestoreControlSchemes reads back after loading to pick the
 * active scheme.
 */
using System.Collections.Generic;
using JalveVio.Core.Events;
using JalveVio.Bottango.UI;
using JalveVio.Bottango.Articulation;
using UnityEngine;
using UnityEngine.InputSystem;

public class ControlSchemeManager : MonoBehaviour, IEventResponder
{
    private static ControlSchemeManager _instance;
    /// <summary>
    /// Looks up the scene instance lazily on first access; if none exists it stays null and the
    /// lookup runs again on the next access.
    /// </summary>
    public static ControlSchemeManager Instance { get
        {
            if (_instance == null)
            {
                _instance = UnityEngine.Object.FindObjectOfType<ControlSchemeManager>();
            }
            return _instance;
        }
    }

    /// <summary>
    /// Current live edit session, null when none; each of Practice, BeginAddControl and SettingsMap
    /// assigns a new one here, and Update ticks it only while it is non-null.
    /// </summary>
    public LiveControlMapEditInstance editInstance;

    public ControlScheme activeControlScheme { get; private set; }

    public List<ControlScheme> controlSchemes { get; private set; }

    private void Start()
    {
        // The list exists only after Start or RestoreControlSchemes assigns it, so methods that
        // read or add to it depend on one of those having run.
        controlSchemes = new List<ControlScheme>();
        EventsManager.Instance.RegisterResponder(this, true);

        InputSystem.onDeviceChange += OnDeviceChange;
    }

    private void OnDeviceChange(InputDevice device, InputDeviceChange change)
    {
        // Only these three change kinds reach the schemes; others such as Removed or UsageChanged
        // are ignored.
        if (change == InputDeviceChange.Disconnected || 
            change == InputDeviceChange.Added || 
            change == InputDeviceChange.Reconnected)
        {
            foreach (ControlScheme scheme in controlSchemes)
            {
                scheme.HandleDeviceStateChange();
            }
        }
    }

    private void OnDestroy()
    {
        // EventsManager may already be gone during teardown, so unregistering is skipped in that
        // case, while the input system handler is always removed.
        if (EventsManager.Instance != null)
        {
            EventsManager.Instance.RegisterResponder(this, false);
        }
        InputSystem.onDeviceChange -= OnDeviceChange;
    }

    public void RestoreControlSchemes(List<ControlScheme> controlSchemes)
    {
        // The caller's list is adopted as is rather than copied, so later changes through this
        // manager change that same list.
        this.controlSchemes = controlSchemes;
        foreach (ControlScheme scheme in controlSchemes)
        {
            scheme.InitAsRestored();
        }

        // The first scheme flagged lastSelected becomes active, without raising an event or
        // marking the save dirty; if none is flagged, the previous active value is kept.
        if(controlSchemes.Count > 0)
        {
            foreach (ControlScheme scheme in controlSchemes)
            {
                if (scheme.lastSelected)
                {
                    activeControlScheme = scheme;
                    break;
                }
            }
        }
    }

    public void HandleEvent(BaseEvent baseEvent)
    {
        switch (baseEvent)
        {
            // Opening a file drops all schemes and any edit session, disposing the session with
            // false and sending no editing-ended event.
            case UIEvent_ClearForFileOpening clearEvent:
                activeControlScheme = null;
                controlSchemes = new List<ControlScheme>();
                if (editInstance != null)
                {
                    editInstance.Dispose(false);
                    editInstance = null;
                }
                break;


            // Switching mode abandons a running edit with Dispose(false) and announces that
            // editing ended; with no session, nothing is sent.
            case UIEvent_SetModeConfigure setModeConfigure:
            case UIEvent_SetModeHardware setModeHardware:
            case UIEvent_SetModeMedia setModeMedia:
                if (editInstance != null)
                {
                    editInstance.Dispose(false);
                    editInstance = null;
                    EventsManager.Instance.SendEvent(new UIEvent_ControlMapEditingEnded());
                }
                break;

            // Completion disposes with true, unlike the other paths, then jogs the animation
            // player to the current playtime; no editing-ended event is sent from here.
            case UIEvent_ControlMapConfigurationCompleted configurationCompleted:
                if(editInstance != null)
                {
                    editInstance.Dispose(true);
                    editInstance = null;
                    AnimationManager.Instance.animationPlayer.JogToCurrentPlaytime(false);
                }
                break;

            case UIEvent_APIServerLiveChanged apiLiveChanged:
                foreach (ControlScheme scheme in controlSchemes)
                {
                    scheme.HandleDeviceStateChange();
                }
                break;
        }
    }

    /// <summary>
    /// The new scheme is added but not made active, unlike DuplicateControlScheme.
    /// </summary>
    public ControlScheme CreateNewControlScheme()
    {
        ControlScheme scheme = new ControlScheme("New Control Scheme");
        controlSchemes.Add(scheme);
        EventsManager.Instance.SendEvent(new UIEvent_ControlSchemeCreated());
        return scheme;
    }

    /// <summary>
    /// Clears the old scheme's flag before setting the new one, so a save taken after this call has
    /// only the new scheme flagged. Passing null clears the selection but still raises the event
    /// and dirties the save.
    /// </summary>
    public void SetActiveControlScheme(ControlScheme controlScheme)
    {
        if(activeControlScheme != null)
        {
            activeControlScheme.lastSelected = false;
        }

        activeControlScheme = controlScheme;
        if(activeControlScheme != null)
        {
            activeControlScheme.lastSelected = true;
        }

        EventsManager.Instance.SendEvent(new UIEvent_ActiveControlSchemeChanged());
        StudioSaveLoad.SetSaveStateDirty();
    }

    public void Update()
    {
        if(editInstance != null)
        {
            editInstance.Update();
        }
    }

    public void DeleteControlScheme(ControlScheme scheme)
    {
        if (controlSchemes.Contains(scheme))
        {
            // The neighbour is picked before Remove so the indices still describe the original
            // list. With [A, B, C], deleting A (index 0) selects B, deleting C (index 2) selects
            // B, and deleting the only scheme selects null.
            bool needsReselect = activeControlScheme == scheme;

            ControlScheme newScheme = null;
            if (controlSchemes.Count > 1)
            {
                int schemeIndex = controlSchemes.IndexOf(scheme);
                if(schemeIndex == 0)
                {
                    schemeIndex++;
                }
                else
                {
                    schemeIndex--;
                }

                newScheme = controlSchemes[schemeIndex];
            }

            controlSchemes.Remove(scheme);
            EventsManager.Instance.SendEvent(new UIEvent_ControlSchemeRemoved());
            // Deleting a scheme that is not active leaves the active scheme unchanged.
            if (needsReselect)
            {
                SetActiveControlScheme(newScheme);
            }

        }
        else
        {
            Debug.LogError("Invalid control scheme deleted: " + scheme.name);
        }
    }

    public ControlScheme DuplicateControlScheme(ControlScheme scheme)
    {
        // The clone is both added and made active, so listeners get a created event followed by an
        // active-changed event.
        ControlScheme newScheme = scheme.Clone();
        controlSchemes.Add(newScheme);
        EventsManager.Instance.SendEvent(new UIEvent_ControlSchemeCreated());
        SetActiveControlScheme(newScheme);
        return newScheme;
    }

    public void Practice()
    {
        editInstance = new LiveControlMapEditInstance();
        editInstance.Practice();
    }

    public void BeginAddControl(ControlScheme selected)
    {
        editInstance = new LiveControlMapEditInstance();
        editInstance.rebindingParentScheme = selected;
        editInstance.BeginAddControl(selected);
    }

    public void SettingsMap(ILiveControlMap map)
    {
        editInstance = new LiveControlMapEditInstance();
        // Here the parent scheme is the active one, whereas BeginAddControl uses the scheme passed
        // in.
        editInstance.rebindingParentScheme = activeControlScheme;
        editInstance.rebindingControlMap = map;
        editInstance.SettingsMap(map);
    }

    /// <summary>
    /// Does nothing when no edit session is running.
    /// </summary>
    public void RebindInputOnMapAndBindingIndex(ILiveControlMap map, int bindingIndexOnBind)
    {
        if(editInstance != null)
        {
            editInstance.RebindInputOnMapAndBindingIndex(map, bindingIndexOnBind);
        }
    }

    /// <summary>
    /// Overload for a sub-map that always rebinds binding index 0.
    /// </summary>
    public void RebindInputOnMapAndBindingIndex(ILiveControlMap subMap)
    {
        if (editInstance != null)
        {
            editInstance.RebindInputOnMapAndBindingIndex(subMap, 0);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace JaldaVia.Runtime;

/// <summary>
/// Reads one player's input from the game's GeneralInput record, the rebindable PlayerActions, or
/// raw keys for local keyboard seats. Reflection lookups are cached in static fields.
/// </summary>
internal static class Controls
{
    private static PropertyInfo _device;
    private static bool _deviceResolved;
    private static FieldInfo _inputTypeField;
    private static bool _inputTypeResolved;
    private static FieldInfo _input, _shoot;

    internal static bool Debug;

    private static readonly Dictionary<string, FieldInfo> Actions = new Dictionary<string, FieldInfo>();
    private static readonly Dictionary<Type, PropertyInfo> Pressed = new Dictionary<Type, PropertyInfo>();
    private static readonly Dictionary<string, PropertyInfo> AxisProps = new Dictionary<string, PropertyInfo>();
    private static readonly HashSet<string> Logged = new HashSet<string>();

    /// <summary>
    /// Default key lists. The fields are not readonly, so they can be replaced, for example with
    /// ParseKeys results.
    /// </summary>
    internal static KeyCode[] CrouchKeys =
    {
        KeyCode.S, KeyCode.DownArrow,
    };
    internal static KeyCode[] UpKeys =
    {
        KeyCode.W, KeyCode.UpArrow,
    };
    internal static KeyCode[] JumpKeys =
    {
        KeyCode.Space,
    };
    internal static KeyCode[] LeftKeys =
    {
        KeyCode.A, KeyCode.LeftArrow,
    };
    internal static KeyCode[] RightKeys =
    {
        KeyCode.D, KeyCode.RightArrow,
    };

    /// <summary>
    /// Key names from config (comma-separated, eg "h" or "leftshift, c"). Unknown names are
    /// warned about and skipped; when nothing parses, the fallback list is returned.
    /// </summary>
    internal static KeyCode[] ParseKeys(string text, KeyCode[] fallback)
    {
        if (string.IsNullOrEmpty(text))
        {
            return fallback;
        }

        List<KeyCode> keys = new List<KeyCode>();
        // Separators are comma, space and semicolon, and empty pieces are dropped. Example:
        // "leftshift, c" gives LeftShift and C. Parsing ignores case, and Enum.Parse also accepts
        // a numeric string.
        foreach (string part in text.Split(new[] { ',', ' ', ';' },
                     StringSplitOptions.RemoveEmptyEntries))
        {
            try
            {
                keys.Add((KeyCode)Enum.Parse(typeof(KeyCode), part.Trim(), true));
            }
            catch
            {
                Plugin.Warn("Controls: unknown key '" + part + "' in config, ignored.");
            }
        }

        return keys.Count > 0 ? keys.ToArray() : fallback;
    }

    /// <summary>
    /// Reads a boolean control off the player's rebindable actions (`playerActions.Up` and
    /// the rest) rather than hard-coding keys. Null when the runtime has no such action.
    /// </summary>
    internal static bool? Action(Player player, string name)
    {
        try
        {
            // Input is read from the owner, so a twin follows the owner's controls.
            player = Bipolar.OwnerOf(player) ?? player;
            if (!player || !player.data || player.data.playerActions == null)
            {
                return null;
            }

            // A missing action is cached as null, so its note is logged once per name.
            if (!Actions.TryGetValue(name, out FieldInfo action))
            {
                action = AccessTools.Field(typeof(PlayerActions), name);
                Actions[name] = action;
                if (action == null)
                {
                    Note("PlayerActions has no field '" + name + "'; raw keys only for it.");
                }
            }

            if (action == null)
            {
                return null;
            }
            object inputAction = action.GetValue(player.data.playerActions);
            if (inputAction == null)
            {
                return null;
            }

            Type type = inputAction.GetType();
            if (!Pressed.TryGetValue(type, out PropertyInfo pressed))
            {
                // IsPressed is cached per concrete action type.
                pressed = AccessTools.Property(type, "IsPressed");
                Pressed[type] = pressed;
                if (pressed == null)
                {
                    Note(type.Name + " has no IsPressed property.");
                }
            }

            return pressed == null ? (bool?)null : (bool)pressed.GetValue(inputAction, null);
        }
        catch (Exception e)
        {
            Note("Action(" + name + "): " + e.Message);
            return null;
        }
    }

    /// <summary>True when the player is keyboard-driven, so raw keys are safe to read.</summary>
    internal static bool IsKeyboardPlayer(Player player)
    {
        player = Bipolar.OwnerOf(player) ?? player;
        if (!KeyboardOk(player))
        {
            return false;
        }

        try
        {
            // When the game's own input record says what this seat is on, trust it outright.
            string kind = InputKind(player);
            if (kind == "Keyboard")
            {
                return true;
            }

            if (kind == "Controller")
            {
                return false;
            }

            object actions = player.data.playerActions;
            if (actions == null)
            {
                return true;
            }

            // Device is resolved once from the first actions type seen. With no Device property,
            // or a null device, the seat counts as keyboard.
            if (!_deviceResolved)
            {
                _deviceResolved = true;
                _device = AccessTools.Property(actions.GetType(), "Device");
            }

            return _device == null || _device.GetValue(actions, null) == null;
        }
        catch
        {
            // Errors count as keyboard, since KeyboardOk has already passed for this seat.
            return true;
        }
    }

    /// <summary>Controls.GeneralInput.inputType ("Keyboard", "Controller", ...), or null.</summary>
    private static string InputKind(Player player)
    {
        try
        {
            if (_input == null)
            {
                _input = AccessTools.Field(typeof(CharacterData), "input");
            }

            object generalInput = _input != null ? _input.GetValue(player.data) : null;
            if (generalInput == null)
            {
                return null;
            }

            if (!_inputTypeResolved)
            {
                // inputType is resolved once, from the first GeneralInput type seen; a missing
                // field means the Device check decides.
                _inputTypeResolved = true;
                _inputTypeField = AccessTools.Field(generalInput.GetType(), "inputType");
                if (_inputTypeField == null)
                {
                    Note("GeneralInput has no inputType field; using the actions' Device instead.");
                }
            }

            if (_inputTypeField == null)
            {
                return null;
            }
            object kind = _inputTypeField.GetValue(generalInput);
            return kind != null ? kind.ToString() : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>The stick reading behind an action (eg Move.Y), or null when unavailable.</summary>
    private static float? Axis(Player player, string action, string axis)
    {
        try
        {
            player = Bipolar.OwnerOf(player) ?? player;
            if (!player || !player.data || player.data.playerActions == null)
            {
                return null;
            }
            if (!Actions.TryGetValue(action, out FieldInfo field))
            {
                field = AccessTools.Field(typeof(PlayerActions), action);
                Actions[action] = field;
            }
            if (field == null)
            {
                return null;
            }
            object inputAction = field.GetValue(player.data.playerActions);
            if (inputAction == null)
            {
                return null;
            }

            // The key pairs the action type with the axis, so different action types never share a
            // property.
            string key = inputAction.GetType().FullName + "." + axis;
            if (!AxisProps.TryGetValue(key, out PropertyInfo property))
            {
                property = AccessTools.Property(inputAction.GetType(), axis);
                AxisProps[key] = property;
            }
            if (property == null)
            {
                return null;
            }
            object v = property.GetValue(inputAction, null);
            // A non-float value is treated as unavailable.
            return v is float ? (float)v : (float?)null;
        }
        catch
        {
            return null;
        }
    }

    private static bool Raw(Player player, KeyCode[] keys)
    {
        // Raw keys count only for keyboard seats, since key state is shared by every local seat.
        if (keys == null || keys.Length == 0 || !IsKeyboardPlayer(player))
        {
            return false;
        }

        try
        {
            foreach (KeyCode key in keys)
            {
                if (Extras.Compat.GetKey(key))
                {
                    return true;
                }
            }
        }
        catch
        {
        }

        return false;
    }

    private static bool Held(Player player, string action, KeyCode[] keys)
    {
        bool? bound = Action(player, action);
        return (bound.HasValue && bound.Value) || Raw(player, keys);
    }

    /// <summary>
    /// One direction: the player's action OR the raw keys; without such an action, the
    /// Move stick past half in the given direction OR the raw keys.
    /// </summary>
    private static bool Direction(Player player, string action, string axis, float sign, KeyCode[] keys)
    {
        bool? bound = Action(player, action);
        if (bound.HasValue)
        {
            return bound.Value || Raw(player, keys);
        }

        float? v = Axis(player, "Move", axis);
        if (v.HasValue)
        {
            // Example for crouch (sign -1): Move.Y of -0.6 gives 0.6 and holds; -0.4 or exactly
            // -0.5 does not.
            return v.Value * sign > 0.5f || Raw(player, keys);
        }

        return Raw(player, keys);
    }

    internal static bool CrouchHeld(Player player)
    {
        return Direction(player, "Down", "Y", -1f, CrouchKeys);
    }

    internal static bool UpHeld(Player player)
    {
        return Direction(player, "Up", "Y", 1f, UpKeys);
    }

    internal static bool LeftHeld(Player player)
    {
        return Direction(player, "Left", "X", -1f, LeftKeys);
    }

    internal static bool RightHeld(Player player)
    {
        return Direction(player, "Right", "X", 1f, RightKeys);
    }

    internal static bool JumpHeld(Player player)
    {
        // Keyboard seats read the raw jump keys; every other seat goes through the Jump action.
        return IsKeyboardPlayer(player)
            ? Raw(player, JumpKeys)
            : Action(player, "Jump") == true;
    }

    /// <summary>Keyboard UP held while the jump key is not; drop-through's second leg.</summary>
    internal static bool UpWithoutJumpKey(Player player)
    {
        return IsKeyboardPlayer(player) && Raw(player, UpKeys) && !Raw(player, JumpKeys);
    }

    /// <summary>
    /// True only for a local, human, non-twin player. Keyboard keys are global state, so
    /// without this every seat would move together.
    /// </summary>
    internal static bool KeyboardOk(Player player)
    {
        // Unity's object truth test also rejects destroyed players.
        return player && player.data && !IsBot(player) && Util.IsMine(player) && !Bipolar.IsTwin(player);
    }

    /// <summary>
    /// True for enemy and AI-driven seats. The AI behaviours are looked up on the player's
    /// children as well as the root.
    /// </summary>
    internal static bool IsBot(Player player)
    {
        if (player == null)
        {
            return false;
        }

        try
        {
            if (player.GetComponent<Modes.Enemy>() != null)
            {
                return true;
            }

            // includeInactive is true, so disabled AI components still mark the seat as a bot.
            return player.GetComponentInChildren<PlayerAI>(true) != null
                || player.GetComponentInChildren<PlayerAIPhilip>(true) != null
                || player.GetComponentInChildren<PlayerAIWilhelm>(true) != null
                || player.GetComponentInChildren<PlayerAIDavid>(true) != null
                || player.GetComponentInChildren<PlayerAIZorro>(true) != null
                || player.GetComponentInChildren<PlayerAIPetter>(true) != null
                || player.GetComponentInChildren<PlayerAIMinion>(true) != null;
        }
        catch
        {
            // On an exception the seat is treated as not a bot.
            return false;
        }
    }

    /// <summary>
    /// True while the player is holding Fire. Reads the game's own GeneralInput (the
    /// `input` field on every CharacterData) first, then the Fire action, then the left
    /// mouse button on keyboard seats.
    /// </summary>
    internal static bool FireHeld(Player player)
    {
        try
        {
            // Twins follow their owner's input.
            player = Bipolar.OwnerOf(player) ?? player;

            if (!player || !player.data)
            {
                return false;
            }

            if (_input == null)
            {
                _input = AccessTools.Field(typeof(CharacterData), "input");
            }

            object input = _input != null ? _input.GetValue(player.data) : null;
            if (input != null)
            {
                if (_shoot == null)
                {
                    _shoot = AccessTools.Field(input.GetType(), "shootIsPressed");
                }

                // When shootIsPressed exists, it decides outright; the Fire action and the mouse
                // are not consulted.
                if (_shoot != null)
                {
                    return (bool)_shoot.GetValue(input);
                }
            }

            bool? fa = Action(player, "Fire");
            if (fa.HasValue)
            {
                return fa.Value;
            }

            return IsKeyboardPlayer(player) && Extras.Compat.GetMouseButton(0);
        }
        catch
        {
            return false;
        }
    }

    internal static void Note(string what)
    {
        // Each distinct message is logged only once while the process runs.
        if (Logged.Add(what))
        {
            Plugin.Log("Controls: " + what);
        }
    }

    internal static void Trace(string what)
    {
        // Trace output appears only while Debug is set.
        if (Debug)
        {
            Plugin.Log(what);
        }
    }
}

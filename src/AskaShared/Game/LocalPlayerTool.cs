/*
 * Creates a named child object under the player character that has local authority, adds the
 * requested IL2CPP components to it, and records that character in LocalCharacter. AttachOnSpawn
 * can be called on each character spawn. A character that is not a player, or whose authority mask
 * is not 1, returns null and changes nothing. Any exception is caught and turned into a null
 * result, and _failureLogged limits the error report to the first failure in the process.
 */
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using SSSGame;
using UnityEngine;

namespace AskaShared.Game;

/// <summary>
/// Puts a mod's own object under the one character this machine controls.
/// </summary>
public static class LocalPlayerTool
{
    private static bool _failureLogged;

    public static Character? LocalCharacter { get; private set; }

    public static GameObject? AttachOnSpawn(Character character, ManualLogSource log, string objectName, Vector3 localPosition, params Type[] components)
    {
        try
        {
            if (character == null || !character.IsPlayer() || character.GetLocalAuthorityMask() != 1)
            {
                return null;
            }

            // LocalCharacter is set before the name check, so it still updates when the call then
            // throws or finds an existing child.
            LocalCharacter = character;

            if (string.IsNullOrEmpty(objectName))
            {
                throw new ArgumentException("objectName is required and must be unique to this mod.", nameof(objectName));
            }

            Transform parent = character.gameObject.transform;
            // Find looks for a child with that name, so a repeated spawn callback for the same
            // character returns null instead of attaching a second copy.
            if (parent.Find(objectName) != null)
            {
                return null;
            }

            GameObject attached = new(objectName);
            attached.transform.SetParent(parent, false);
            attached.transform.localPosition = localPosition;

            if (components is not null)
            {
                foreach (Type type in components)
                {
                    if (type is not null)
                    {
                        attached.AddComponent(Il2CppType.From(type));
                    }
                }
            }

            log?.LogInfo($"{objectName} attached to local player '{character.gameObject.name}'.");

            return attached;
        }
        catch (Exception ex)
        {
            if (!_failureLogged)
            {
                _failureLogged = true;
                log?.LogError($"{objectName}: attaching to the local player threw - this mod will do nothing this session, reported once rather than once per spawn: {ex}");
            }

            return null;
        }
    }
}

/*
 * Keeps every client in a Photon room playing by the host's config. Once a second the host writes
 * its whole config as one string into a room custom property, and each other client copies the
 * matching values into its own config without saving them to disk. The first time a client
 * overwrites a setting, it keeps its own value in own, and Restore puts those values back when the
 * client leaves the room or becomes host. shared and applied remember the last string published
 * and the last one adopted, so an unchanged string is neither sent nor applied again.
 */
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace SCPItems;

internal class ConfigSync : MonoBehaviour
{
    private const string Key = "SCPItems.cfg";

    internal static ConfigFile File;

    private readonly Dictionary<ConfigDefinition, string> own = new();

    private string shared;
    private string applied;
    private float checkIn;

    private void Update()
    {
        // The countdown uses unscaled time, so the checks keep their one-second pace even when the
        // game's time scale is changed or set to zero.
        if ((checkIn -= Time.unscaledDeltaTime) > 0f)
            return;
        checkIn = 1f;

        if (File == null)
            return;

        if (!PhotonNetwork.InRoom)
        {
            Restore();
            shared = null;
            return;
        }

        var room = PhotonNetwork.CurrentRoom;

        if (PhotonNetwork.IsMasterClient)
        {
            // The host shares their own settings, never ones adopted from an earlier host.
            Restore();

            string current = Serialise();
            if (current != shared)
            {
                // Skips the network write when the room property already equals this exact string.
                if (!room.CustomProperties.TryGetValue(Key, out var holding) || holding as string != current)
                {
                    room.SetCustomProperties(new Hashtable { { Key, current } });
                    Plugin.Log.LogInfo("SCPItems: shared the host's settings with the room.");
                }
            }
            shared = current;
        }
        else if (room.CustomProperties.TryGetValue(Key, out var given) && given is string host && host != applied)
        {
            Apply(host);
        }
    }

    /// <summary>
    /// The whole config as one string: section, key and serialised value per line.
    /// </summary>
    private static string Serialise()
    {
        var s = new StringBuilder();
        foreach (var pair in File)
            s.Append(pair.Key.Section).Append('\t').Append(pair.Key.Key).Append('\t')
             .Append(pair.Value.GetSerializedValue()).Append('\n');
        return s.ToString();
    }

    private void Apply(string host)
    {
        bool saving = File.SaveOnConfigSet;
        File.SaveOnConfigSet = false;          // the host's values are not written to disk
        int changed = 0;
        try
        {
            foreach (string line in host.Split('\n'))
            {
                var parts = line.Split('\t');
                // Each line must split into exactly section, key and value; the empty piece after
                // the final newline and any malformed line are skipped.
                if (parts.Length != 3)
                    continue;

                var key = new ConfigDefinition(parts[0], parts[1]);
                if (!File.ContainsKey(key))
                    continue;                            // a setting we do not have

                var setting = File[key];
                // Only the first overwritten value is kept, so after several hosts Restore still
                // returns the player's own setting rather than an earlier host's.
                if (!own.ContainsKey(key))
                    own[key] = setting.GetSerializedValue();

                if (setting.GetSerializedValue() == parts[2])
                    continue;

                setting.SetSerializedValue(parts[2]);
                changed++;
            }
        }
        finally
        {
            File.SaveOnConfigSet = saving;
        }

        applied = host;
        // The room now holds another host's settings, so hosting again publishes ours anew.
        shared = null;
        Plugin.Log.LogInfo($"SCPItems: playing by the host's settings ({changed} differ from yours).");
    }

    private void Restore()
    {
        // Nothing was adopted, so there is nothing to put back, and the log line is not repeated
        // every second while out of a room.
        if (own.Count == 0)
        {
            applied = null;
            return;
        }

        bool saving = File.SaveOnConfigSet;
        File.SaveOnConfigSet = false;
        try
        {
            foreach (var pair in own)
                if (File.ContainsKey(pair.Key))
                    File[pair.Key].SetSerializedValue(pair.Value);
        }
        finally
        {
            File.SaveOnConfigSet = saving;
        }

        own.Clear();
        applied = null;
        Plugin.Log.LogInfo("SCPItems: back to your own settings.");
    }
}

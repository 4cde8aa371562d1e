/*
 * Checks config sync through the Photon room's custom properties. As master client the plugin
 * publishes a tab-separated section, key, value list under "SCPItems.cfg". As a client it applies
 * the host's list to its live entries, and after leaving the room it returns to its own values.
 */
using System.IO;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

namespace SCPItems.Tests;

public class ConfigSyncTests
{
    [Fact]
    public void HostSharesSettingsClientPlaysByThemAndGetsOwnBackOnLeaving()
    {
        Boot.Level();
        var room = PhotonNetwork.CurrentRoom = new Room("test");
        try
        {
            PhotonNetwork.InRoom = true;
            PhotonNetwork.IsMasterClient = true;
            EngineLoop.Run(1.1f);
            Assert.True(room.CustomProperties.TryGetValue("SCPItems.cfg", out var held));
            Assert.Contains("SCP-268\tCooldownSeconds\t5\n", (string)held);

            // Another player hosts now: one value in range, one past it, one key this player lacks.
            PhotonNetwork.IsMasterClient = false;
            string onDisk = File.ReadAllText(Boot.ConfigFile);
            room.SetCustomProperties(new Hashtable { { "SCPItems.cfg",
                "SCP-268\tSeconds\t60\nSCP-268\tCooldownSeconds\t900\nNowhere\tNothing\t1\n" } });
            EngineLoop.Run(1.1f);
            Assert.Equal(60f, Plugin.CapSeconds.Value);
            // The out-of-range 900 is clamped to 600, and the unknown key is ignored.
            Assert.Equal(600f, Plugin.CapCooldown.Value);
            // Host values change only the live entries. The config file on disk stays byte for
            // byte the same.
            Assert.Equal(onDisk, File.ReadAllText(Boot.ConfigFile));

            PhotonNetwork.InRoom = false;
            EngineLoop.Run(1.1f);
            Assert.Equal(120f, Plugin.CapSeconds.Value);
            Assert.Equal(5f, Plugin.CapCooldown.Value);
        }
        finally
        {
            // Resets the static network flags even on failure, so later tests do not start in a
            // room.
            PhotonNetwork.InRoom = PhotonNetwork.IsMasterClient = false;
        }
    }
}

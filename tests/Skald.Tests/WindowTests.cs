/*
 * Drives the F10 window in a test host session, reading what it draws as lines of text. The first
 * fact opens its pages and uses the admin form to add an announcement, then turn it off, test it
 * and remove it from its row. The second fact checks that while the window is open it holds the
 * player's input, cursor and camera scroll, that Escape closes an open list before the window, and
 * that the inventory or a death takes the screen back.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Skald.Tests
{
    // The F10 window (J18).
    public class WindowTests
    {
        [Fact]
        public void J18_F10_opens_the_servers_pages_and_the_admin_form_adds_an_announcement()
        {
            using (var game = new TestGame(TestGame.Quick()).Ready())
            {
                // The page later expects 30 trees, the rise from 10 to 40, not the stat's raw
                // value.
                game.Session.Stat(PlayerStatType.TreeChops, 10);
                game.Wait(6);
                game.Session.Stat(PlayerStatType.TreeChops, 40);
                game.Wait(31);

                game.Session.Press(KeyCode.F10);
                game.Session.Click("Achievements");
                var page = game.Session.Window();
                // The first two lines of the window come before this row of five tab buttons.
                Assert.Equal(new[] { "[Achievements]", "[Leaderboards]", "[Deaths]", "[The World]", "[Admin]" }, page.Skip(2).Take(5));
                Assert.Contains("Woodcutter  30/100 trees", page);
                // The bar beside it grows to its length.
                int bar = page.IndexOf("Woodcutter  30/100 trees") - 1;
                Assert.NotEqual("(bar 30%)", page[bar]);
                game.Wait(1.1);
                Assert.Equal("(bar 30%)", game.Session.Window()[bar]);

                game.Session.Click("Leaderboards");
                Assert.Contains("Time played", game.Session.Window());

                // The form: a name and a line typed into the game's text box, a trigger and a place picked.
                game.Session.Click("Admin");
                game.Session.Click("Add");
                // Pressing Add on an empty form answers in chat and adds nothing.
                Assert.True(game.Saw("[chat] Skald: Give it a name and something to say."));
                game.Session.Click("lore");
                // Type reports whether the game's text box took the text; the short wait lets it
                // land before the next click.
                Assert.True(game.Session.Type("raven watch"));
                game.Wait(0.2);
                // Clicking the sample sentence opens the field for the announcement's line.
                game.Session.Click("The gods are watching, and they are bored.");
                game.Session.Type("The ravens are watching.");
                game.Wait(0.2);
                // The trigger button opens a list where Dawn is picked; the place button works the
                // same way, so Chat and Banner replaces Chat.
                game.Session.Click("Every 30 minutes");
                game.Session.Click("Dawn");
                game.Session.Click("Chat");
                game.Session.Click("Chat and Banner");
                // Until Add is pressed, the form shows the typed name.
                Assert.Contains("[raven watch]", game.Session.Window());
                game.Session.Click("Add");
                game.Wait(1.1);
                // The row lists state, name, trigger and places, and the window redraws it after
                // about a second.
                Assert.Contains("on   raven watch  dawn -> chat, banner", game.Session.Window());
                // The form writes to the same static store as the commands.
                var ravens = Skald.Server.Announcements.Find("raven watch");
                Assert.Equal(new[] { "The ravens are watching." }, ravens.Lines);

                // Its row turns it off, tests it and removes it, through the same commands as chat.
                game.Session.Click("Turn off", 2);
                game.Wait(1.1);
                Assert.Contains("off  raven watch  dawn -> chat, banner", game.Session.Window());
                game.Session.Click("Test", 15);
                game.Wait(1.1);
                // Test sends the line to the banner even while the announcement is off.
                Assert.True(game.Saw("[banner] The ravens are watching."));
                game.Session.Click("Remove", 15);
                game.Wait(1.1);
                // Once removed, it is gone from both the store and the window.
                Assert.Null(Skald.Server.Announcements.Find("raven watch"));
                Assert.DoesNotContain(game.Session.Window(), l => l.Contains("raven watch"));
            }
        }

        [Fact]
        public void While_open_the_player_takes_no_input_and_Escape_closes_a_list_then_the_window()
        {
            using (var game = new TestGame(TestGame.Quick()).Ready())
            {
                game.Session.Press(KeyCode.F10);
                // While open, the player and controller take no input, the game counts it as an
                // inventory-like screen, and the cursor is free.
                Assert.False(Player.m_localPlayer.TakeInput());
                Assert.False(PlayerController.instance.TakeInput());
                Assert.True(PlayerController.instance.InInventoryEtc());
                Assert.Equal(CursorLockMode.None, ZCursor.LockState);
                float distance = GameCamera.instance.m_distance;
                ZInput.MouseScroll = 2f;
                // A frame with the wheel turned leaves the camera distance as it was.
                game.Session.Frame();
                Assert.Equal(distance, GameCamera.instance.m_distance);

                game.Session.Click("Admin");
                game.Session.Click("Every 30 minutes");
                Assert.Contains("[Dawn]", game.Session.Window());
                // The first Escape closes only the open trigger list and leaves the window up.
                game.Session.Press(KeyCode.Escape);
                Assert.DoesNotContain("[Dawn]", game.Session.Window());
                Assert.NotEmpty(game.Session.Window());
                // The second Escape closes the window, brings no menu, and gives back input and
                // the locked cursor.
                game.Session.Press(KeyCode.Escape);
                Assert.Empty(game.Session.Window());
                Assert.False(Menu.IsVisible());
                Assert.True(Player.m_localPlayer.TakeInput());
                Assert.Equal(CursorLockMode.Locked, ZCursor.LockState);

                // The inventory, the map, the menu or death take the screen back.
                game.Session.Press(KeyCode.F10);
                // Showing the inventory closes the window on the next frame.
                InventoryGui.instance.Show();
                game.Session.Frame();
                Assert.Empty(game.Session.Window());
                InventoryGui.instance.Hide();
                game.Session.Press(KeyCode.F10);
                Assert.NotEmpty(game.Session.Window());
                // Death closes it the same way.
                game.Session.Die(HitData.HitType.Fall);
                game.Session.Frame();
                Assert.Empty(game.Session.Window());
            }
        }
    }
}

/*
 * Checks the main window view models without windows. NavigationViewModel hides the tooltip of the
 * active tab. ServiceNotificationViewModel turns its service buttons into dial requests only once
 * it has an Account. Its voicemail count follows only the current line, and only after that line
 * registers.
 */
using System.Collections.Generic;
using com.daldator.eqall.core.linphone;
using com.daldator.eqall.core.Model;
using com.daldator.eqall.windows.Args;
using com.daldator.eqall.windows.Enums;
using com.daldator.eqall.windows.ViewModel;
using Xunit;

namespace com.daldator.eqall.tests
{
    /// <summary>
    /// Main window jobs, through the view models that load without WPF.
    /// </summary>
    public class MainTests
    {
        [Fact]
        public void SwitchPage_ShowsTooltipsOfTheOtherTabsOnly()
        {
            // The navigation panel opens on the dial pad.
            var navigation = new NavigationViewModel {ActivePage = NavigationType.Dialpad};
            // On Recents its own tooltip is null, while the other tabs keep their names.
            navigation.ActivePage = NavigationType.Recents;
            Assert.Null(navigation.RecentsTooltip);
            Assert.Equal("Chat", navigation.ChatTooltip);

            // MessageComposing counts as the chat tab, so the Chat tooltip goes away and Recents
            // gets its tooltip back.
            navigation.ActivePage = NavigationType.MessageComposing;
            Assert.Null(navigation.ChatTooltip);
            Assert.Equal("Recents", navigation.RecentsTooltip);
        }

        [Fact]
        public void ServiceButtons_DialDndForwardAndVoicemailCodes_OnlyWithALine()
        {
            // With no Account set, the commands cannot execute.
            var model = new ServiceNotificationViewModel(null);
            var dialed = new List<string>();
            // Every button is expected to raise MakeCallRequested as an audio-only call carrying a
            // service code.
            model.MakeCallRequested += (sender, e) =>
            {
                Assert.False(e.IsVideoOn);
                dialed.Add(e.DialString);
            };
            Assert.False(model.ToggleDndCommand.CanExecute(null));

            model.Account = new Account {AccountID = "1"};
            Assert.True(model.ToggleDndCommand.CanExecute(null));
            model.ToggleDndCommand.Execute(null);
            model.ToggleUcfCommand.Execute(null);
            model.ToggleVoiceMailCommand.Execute(null);
            // The codes arrive in the order the commands ran: *72 for DND, *4 for forwarding, *0
            // for voicemail.
            Assert.Equal(new[] {"*72", "*4", "*0"}, dialed);
        }

        [Fact]
        public void VoicemailCount_FollowsTheRegisteredLine_AndDropsTheOldOne()
        {
            var oldLine = new Account {AccountID = "1"};
            var line = new Account {AccountID = "1", UnreadMessages = 3};
            var model = new ServiceNotificationViewModel(null) {Account = oldLine};
            // Assigning the line does not copy its count of 3; the model stays at 0 until the line
            // registers.
            model.Account = line;
            Assert.Equal(0, model.UnreadMessages);

            var changed = new List<string>();
            model.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);
            // Registration Ok is expected to raise exactly one PropertyChanged, for
            // UnreadMessages, and copy the count of 3.
            line.SipRegistrationState = RegistrationState.Ok;
            Assert.Equal(new[] {"UnreadMessages"}, changed);
            Assert.Equal(3, model.UnreadMessages);

            changed.Clear();
            // A change on the replaced line raises nothing; only the current line's change to 4
            // comes through.
            oldLine.UnreadMessages = 7;
            line.UnreadMessages = 4;
            Assert.Equal(new[] {"UnreadMessages"}, changed);
            Assert.Equal(4, model.UnreadMessages);
        }
    }
}

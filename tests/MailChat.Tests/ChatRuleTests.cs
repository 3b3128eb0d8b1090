/*
 * Checks chat rules that run in one process. A quote id can be taken once, and the send button
 * depends on the group ban and the member's speech time. Line breaks in message text are
 * normalised. An incoming message raises the unread mark of a chat only while another chat is
 * current. SockTCP raises its connection event both on connect and when the peer goes away.
 */
using System.Net;
using System.Net.Sockets;
using MailChat;
using MailChatCore;
using Xunit;

public class ChatRuleTests
{
    [Fact]
    public void QuoteIsTakenOnce()
    {
        MCChat chat = new MCChat { QuoteId = "12" };
        Assert.Equal("12", chat.PopQuoteId());
        // The second pop gives Base.NULL_VALUE, so a quote goes with only one outgoing message.
        Assert.Equal(Base.NULL_VALUE, chat.PopQuoteId());
    }

    [Fact]
    public void GroupBanAndSpeakTimeDecideWhetherTheSendButtonWorks()
    {
        // With the group-wide ban on and no member info, sending is blocked.
        MCChat chat = new MCChat { mGroup = new MCGroup { AllBanned = "1" } };
        Assert.False(chat.PublishMessageBtnCanClick);
        // the member's own speak time wins over the group-wide ban
        chat.mGroup.uginfo = new UserGroup { SpeechTime = DateTime.UtcNow.AddMinutes(-1) };
        Assert.True(chat.PublishMessageBtnCanClick);
        chat.mGroup.AllBanned = "0";
        // Even with the ban lifted, a speech time ten minutes ahead blocks sending, while a past
        // one allowed it under the ban.
        chat.mGroup.uginfo.SpeechTime = DateTime.UtcNow.AddMinutes(10);
        Assert.False(chat.PublishMessageBtnCanClick);
        // A chat without a group can always send.
        Assert.True(new MCChat().PublishMessageBtnCanClick);
    }

    [Fact]
    public void MessageTextGetsOneKindOfLineBreak()
    {
        // Both \r\n and a lone \r become \n, and an existing \n is kept.
        Assert.Equal("a\nb\nc\n", Base.ConvertMessageCode("a\r\nb\rc\n"));
        Assert.True(string.IsNullOrWhiteSpace(Base.ConvertMessageCode(" \r\n\t")));
    }

    [Fact]
    public void MessageForAChatThatIsNotCurrentRaisesItsMarkUntilItIsPicked()
    {
        MailChatManager manager = new MailChatManager();
        MCChat bob = new MCChat { Id = "bob" }, carol = new MCChat { Id = "carol" };
        manager.Chats.Add(bob);
        manager.Chats.Add(carol);
        manager.SetCurrentChat(carol);

        // Messages are filed by From: bob's message goes to bob's chat and raises its mark, while
        // carol's chat is current and stays at zero.
        manager.Receive(new MCCommand { Type = Base.AK_OPT_SENDMESSAGE, Id = "1", From = "bob", To = "alice", Text = "hi" });
        manager.Receive(new MCCommand { Type = Base.AK_OPT_SENDMESSAGE, Id = "2", From = "carol", To = "alice", Text = "yo" });
        Assert.Equal(1, bob.Mark);
        Assert.Equal(0, carol.Mark);
        Assert.Equal("hi", Assert.Single(bob.Messages).Text);

        // Picking a chat clears its mark and moves the current flag away from the previous chat.
        manager.SetCurrentChat(bob);
        Assert.Equal(0, bob.Mark);
        Assert.True(bob.IsCurrentChat);
        Assert.False(carol.IsCurrentChat);
    }

    [Fact]
    public void ConnectionReportsConnectingAndTheServerGoingAway()
    {
        SynchronizationContext.SetSynchronizationContext(null);
        // Port 0 lets the system pick a free port, which is read back from LocalEndpoint.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        SockTCP sock = new SockTCP();
        List<bool> states = new List<bool>();
        sock.IsConnectedChanged += (s, e) => { lock (states) states.Add(sock.IsConnected); };

        sock.Connect("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
        // Closing the accepted client at once ends the connection from the server side, which
        // yields the second event.
        listener.AcceptTcpClient().Close();
        listener.Stop();

        // The handler runs on the socket's thread, hence the lock. Two entries mean connect
        // followed by disconnect.
        Network.WaitUntil(() => { lock (states) return states.Count == 2; });
        Assert.Equal(new[] { true, false }, states);
    }
}

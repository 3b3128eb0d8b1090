/*
 * Integration tests against a loopback ChatServer. The Network fixture is shared by every test in
 * the class through IClassFixture. It logs in three managers, each with chats for the other two
 * users and a "team" group chat. Tests send through CrashReporterHelper.SendCommandToServer or the
 * managers and then poll the receivers' chats. Because the fixture and MailChatManager.Ins live
 * for the whole class, messages and marks carry over between tests. Assertions therefore compare
 * against values read beforehand or look for texts no other test sends.
 */
using System.Net;
using MailChat;
using MailChatCore;
using Tools;
using Xunit;

/// <summary>
/// The stub chat server on loopback, with three logged-in clients: alice (the client's own
/// MailChatManager.Ins, which SendCommandToServer writes through), bob and carol.
/// </summary>
public class Network
{
    /// <summary>
    /// Port 0 makes the server pick a free port, which Start reads from Server.Port.
    /// </summary>
    public readonly ChatServer Server = ChatServer.Listen(IPAddress.Loopback, 0);
    public readonly MailChatManager Alice = MailChatManager.Ins, Bob = new MailChatManager(), Carol = new MailChatManager();

    public Network()
    {
        // Tests run with no synchronization context, as in ChatRuleTests.
        SynchronizationContext.SetSynchronizationContext(null);
        Start(Alice, "alice", "bob", "carol");
        Start(Bob, "bob", "alice", "carol");
        Start(Carol, "carol", "alice", "bob");
    }

    void Start(MailChatManager manager, string userId, params string[] contacts)
    {
        foreach (string id in contacts)
            manager.Chats.Add(new MCChat { Id = id });
        // Every user gets the same "team" id with a group attached, which the group test relies
        // on.
        manager.Chats.Add(new MCChat { Id = "team", mGroup = new MCGroup() });
        manager.Start(userId, "127.0.0.1", Server.Port);
        // The login is done once a message to oneself comes back.
        bool back = false;
        // Subscribing before sending means the echo cannot be missed, and |= keeps the flag true
        // once it has been seen.
        manager.Sock.CommandReceived += c => back |= c.To == userId;
        manager.Sock.Send(new MCCommand { Type = Base.AK_OPT_SENDMESSAGE, From = userId, To = userId });
        WaitUntil(() => back);
    }

    public static MCChat Chat(MailChatManager manager, string id) => manager.Chats.First(c => c.Id == id);

    public static void WaitUntil(Func<bool> condition)
    {
        // Polls up to 100 times, 50 ms apart, so about five seconds. The final Assert checks once
        // more and fails the test if the condition still does not hold.
        for (int i = 0; i < 100 && !condition(); i++)
            Thread.Sleep(50);
        Assert.True(condition());
    }
}

public class NetworkTests : IClassFixture<Network>
{
    readonly Network net;

    public NetworkTests(Network network)
    {
        net = network;
    }

    [Fact]
    public void TextReachesTheContactWithItsIdAtsAndQuote()
    {
        MCChat atBob = Network.Chat(net.Bob, "alice");
        // The mark is read first because earlier tests on the shared fixture may already have
        // raised it.
        int mark = atBob.Mark;
        string outStr;
        Dictionary<string, string> ats = new Dictionary<string, string> { { "<@!all>", "@所有人" } };
        // Per the asserts below, "7" arrives as the QuoteId and the ats dictionary arrives
        // unchanged as Ats. outStr carries the sent text.
        Assert.True(CrashReporterHelper.SendCommandToServer(out outStr, "bob", "alice", Base.AK_OPT_SENDMESSAGE, "你好\nbob", ats, "7", "0", "0"));
        Assert.Contains("你好", outStr);

        Network.WaitUntil(() => atBob.Messages.Any(m => m.Text == "你好\nbob"));
        MCCommand received = atBob.Messages.Last();
        Assert.Equal(ats, received.Ats);
        Assert.Equal("7", received.QuoteId);
        // Bob's chat with alice is not current, so the new message raises its mark by exactly one.
        Assert.Equal(mark + 1, atBob.Mark);
        // the sender gets its message back under the same id
        MCChat atAlice = Network.Chat(net.Alice, "bob");
        Network.WaitUntil(() => atAlice.Messages.Any(m => m.Id == received.Id));
        // The echoed copy leaves the sender's own mark at zero.
        Assert.Equal(0, atAlice.Mark);
    }

    [Fact]
    public void GroupMessageReachesEveryMember()
    {
        string outStr;
        CrashReporterHelper.SendCommandToServer(out outStr, "team", "alice", Base.AK_OPT_SENDMESSAGE, "开会", null, Base.NULL_VALUE, "0", "0");
        Network.WaitUntil(() => Network.Chat(net.Bob, "team").Messages.Any(m => m.Text == "开会"));
        Network.WaitUntil(() => Network.Chat(net.Carol, "team").Messages.Any(m => m.Text == "开会"));
        // The group message is filed under "team" and not in the private chat with its sender.
        Assert.DoesNotContain(Network.Chat(net.Bob, "alice").Messages, m => m.Text == "开会");
    }

    [Fact]
    public void MultiSelectionSendsToEachTickedChat()
    {
        MCChat chat = Network.Chat(net.Alice, "bob");
        // The line assigns right to left, ticking both bob and carol in alice's chat list.
        Network.Chat(net.Alice, "bob").IsChecked = Network.Chat(net.Alice, "carol").IsChecked = true;
        chat.IsMultiSelection = true;
        // ReceiveId joins the ticked ids with commas in list order, and bob was added before carol
        // in Start.
        Assert.Equal("bob,carol", chat.ReceiveId);
        string outStr;
        CrashReporterHelper.SendCommandToServer(out outStr, chat.ReceiveId, "alice", Base.AK_OPT_SENDMESSAGE, "群发", null, Base.NULL_VALUE, "0", "1");
        // Multi-selection is turned off again so later tests that use this shared chat send to bob
        // alone.
        chat.IsMultiSelection = false;
        Network.WaitUntil(() => Network.Chat(net.Bob, "alice").Messages.Any(m => m.Text == "群发"));
        Network.WaitUntil(() => Network.Chat(net.Carol, "alice").Messages.Any(m => m.Text == "群发"));
        // Each target receives the message only in its chat with alice.
        Assert.Empty(Network.Chat(net.Bob, "carol").Messages);
    }

    [Fact]
    public void TypingShakeAndDoNotDisturbReachTheServerAndTheContact()
    {
        MCChat chat = Network.Chat(net.Alice, "carol");
        bool shaken = false;
        // The handler is attached before sending so the shake cannot arrive unseen.
        net.Carol.ShakeReceived += (s, e) => shaken = true;

        net.Alice.SendToChat(chat, Base.AK_OPT_TYPING, "1");
        net.Alice.SendToChat(chat, Base.AK_OPT_SHAKE, string.Empty);
        chat.NotDisturb = true;
        chat.SendNotDisturb();

        Network.WaitUntil(() => Network.Chat(net.Carol, "alice").IsTyping);
        Network.WaitUntil(() => shaken);
        // The server keeps do-not-disturb settings keyed "sender/target" and is locked while they
        // are read. "1" means turned on.
        Network.WaitUntil(() => { lock (net.Server) return net.Server.NotDisturb.GetValueOrDefault("alice/carol") == "1"; });
    }

    [Fact]
    public void FileIsSavedInTheFilesFolderAndListedByName()
    {
        string outStr;
        CrashReporterHelper.SendCommandToServer(out outStr, "carol", "alice", Base.AK_OPT_SENDFILE, "notes.txt", null, Base.NULL_VALUE, "0", "0", Convert.ToBase64String(new byte[] { 1, 2, 3 }));
        Network.WaitUntil(() => Network.Chat(net.Carol, "alice").Messages.Any(m => m.Text == "notes.txt"));
        // alice's echo is saved to the same folder in this one process
        Network.WaitUntil(() => Network.Chat(net.Alice, "carol").Messages.Any(m => m.Text == "notes.txt"));
        // The file lands in USER_NET_FOLDERFILES_PATH followed by the current day's folder from
        // GetFileName, under the name given as the message text.
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(Base.USER_NET_FOLDERFILES_PATH + Changerequest.GetFileName(), "notes.txt")));
    }
}

// Stand-in for the chat server, which cannot be had: a small working replacement that the client
// and the tests run against on loopback. One JSON command a line over TCP.
// Usage: ChatServer <loopback address> <port>
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

public class ChatServer
{
    readonly Dictionary<string, StreamWriter> mClients = new Dictionary<string, StreamWriter>();
    readonly Dictionary<string, HashSet<string>> mGroups = new Dictionary<string, HashSet<string>>();
    /// <summary>Each do-not-disturb setting, by "user/chat"; read under lock (server).</summary>
    public readonly Dictionary<string, string> NotDisturb = new Dictionary<string, string>();
    public int Port;
    int mNextId;

    public static void Main(string[] args)
    {
        Listen(IPAddress.Parse(args[0]), int.Parse(args[1]));
        Console.WriteLine($"listening on {args[0]}:{args[1]}");
        Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>Starts accepting clients in the background.</summary>
    public static ChatServer Listen(IPAddress address, int port)
    {
        TcpListener listener = new TcpListener(address, port);
        listener.Start();
        ChatServer server = new ChatServer { Port = ((IPEndPoint)listener.LocalEndpoint).Port };
        new Thread(() =>
        {
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => server.Serve(client)) { IsBackground = true }.Start();
            }
        }) { IsBackground = true }.Start();
        return server;
    }

    void Serve(TcpClient client)
    {
        StreamReader reader = new StreamReader(client.GetStream(), Encoding.UTF8);
        StreamWriter writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false)) { AutoFlush = true };
        string user = null;
        try
        {
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                JsonObject command = JsonNode.Parse(line).AsObject();
                lock (this)
                {
                    if ((string)command["Type"] == "LOGIN")
                        user = (string)command["From"];
                    Handle(command, writer);
                }
            }
        }
        catch (IOException)
        {
        }
        lock (this)
        {
            if (user != null && mClients.GetValueOrDefault(user) == writer)
                mClients.Remove(user);
        }
        client.Close();
    }

    void Handle(JsonObject command, StreamWriter writer)
    {
        string type = (string)command["Type"], from = (string)command["From"], to = (string)command["To"];
        Console.WriteLine($"{type} {from} -> {to}");
        switch (type)
        {
            case "LOGIN":
                mClients[from] = writer;
                foreach (string group in ((string)command["Text"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
                {
                    if (!mGroups.ContainsKey(group))
                        mGroups[group] = new HashSet<string>();
                    mGroups[group].Add(from);
                }
                return;
            case "NOTDISTURB":
                NotDisturb[from + "/" + to] = (string)command["Text"];
                return;
        }
        // A "," list when multiple is "1"; a group id stands for its members.
        string[] ids = (string)command["Multiple"] == "1" ? to.Split(',') : new[] { to };
        HashSet<string> targets = new HashSet<string>(ids.SelectMany(id => mGroups.TryGetValue(id, out HashSet<string> members) ? members : new HashSet<string> { id }));
        targets.Remove(from);
        // Messages get an id and are echoed to the sender; typing and shake are only relayed.
        if (type != "TYPING" && type != "SHAKE")
        {
            command["Id"] = (++mNextId).ToString();
            targets.Add(from);
        }
        string line = command.ToJsonString();
        foreach (string target in targets)
        {
            try
            {
                if (mClients.TryGetValue(target, out StreamWriter targetWriter))
                    targetWriter.WriteLine(line);
            }
            catch (IOException)
            {
                // that client is gone; its own connection removes it
            }
        }
    }
}

/*
 * Runs NetworkManager against two local endpoints: a GameServer on socket 1 and a listener that
 * never answers on socket 2. Each test starts with socket 1 connected and its event 10 taken, then
 * sends through NetworkManager and waits for the expected key in Lua, such as 11 after a refused
 * connect, 12 after a lost connection and 14 after the polling checks.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using LuaFramework;
using LuaInterface;
using UnityEngine;
using Xunit;

public class NetworkTests : IDisposable {
    private readonly GameServer server = new GameServer(0);
    private readonly Game game = new Game();
    private readonly TcpListener silent = Game.Silent();

    public NetworkTests() {
        game.SetPort(1, server.Port);
        game.SetPort(2, Game.Port(silent));
        game.Net.SendConnect(1);
        game.WaitFor(10, 1);
    }

    public void Dispose() {
        game.Dispose();
        server.Stop();
        silent.Stop();
    }

    [Fact]
    public void MessagesGoToTheServerAndComeBackToLua() {
        ByteBufferForJava buffer = new ByteBufferForJava();
        buffer.WriteInt(7);
        buffer.WriteString("hi");
        game.Net.SendMessageToJava(1, buffer);
        Assert.Equal("hi", ((ByteBufferForJava)game.WaitFor(7, 1)).ReadString());

        // The four bytes 0, 0, 0, 42 are read back by ReadInt as 42, most significant byte first.
        game.Net.SendMyMessage(1, 8, new LuaByteBuffer(new byte[] { 0, 0, 0, 42 }));
        Assert.Equal(42, ((ByteBufferForJava)game.WaitFor(8, 1)).ReadInt());

        ByteBuffer ansi = new ByteBuffer();
        ansi.WriteShort(0);
        ansi.WriteShort(1);
        // A plain ByteBuffer of two shorts, 0 and 1, is expected to reach Lua as key 256.
        game.Net.SendMessage(1, ansi);
        game.WaitFor(256, 1);
    }

    [Fact]
    public void ConnectFailsLostAndReconnects() {
        // Points socket 2 at a port with no listener, so the connect is refused and Lua gets 11
        // instead of 10.
        game.SetPort(2, Game.FreePort());
        game.Net.SendConnect(2);
        game.WaitFor(11, 2);

        // The server dropping its clients gives 12 on socket 1; reconnecting and echoing message 9
        // shows the same socket id works again.
        server.CloseClients();
        game.WaitFor(12, 1);
        game.Net.SendConnect(1);
        game.WaitFor(10, 1);
        game.Net.SendMessageToJava(1, Message(9));
        game.WaitFor(9, 1);
    }

    [Fact]
    public void HeartbeatClosesASilentSocketOnly() {
        game.Net.SendConnect(2);
        game.WaitFor(10, 2);
        game.Net.NeedSendAndRecieveHeartPackage(1, 1);
        game.Net.NeedSendAndRecieveHeartPackage(2, 1);
        // Four frames of five seconds each with a heartbeat on both sockets: after the first frame
        // socket 2 must still be open, and by the end only the silent socket 2 is closed while the
        // answering server keeps socket 1.
        for (int i = 0; i < 4; i++) {
            if (i == 1) Assert.NotNull(game.Net.GetSocketById(2).Client);
            game.Frames(1, 5);
            Thread.Sleep(100);
        }
        game.WaitFor(12, 2);
        Assert.Null(game.Net.GetSocketById(2).Client);
        Assert.False(game.Has(12, 1));
        Assert.NotNull(game.Net.GetSocketById(1).Client);

        game.Net.SendConnect(2);
        game.WaitFor(10, 2);
        // Neither a stopped heartbeat nor one stopped by StopAllHeartPackage closes the socket
        // over another twenty seconds of frames.
        game.Net.StopHeartPackage(2);
        game.Frames(4, 5);
        Assert.False(game.Has(12, 2));
        game.Net.NeedSendAndRecieveHeartPackage(2, 1);
        game.Net.StopAllHeartPackage();
        game.Frames(4, 5);
        Assert.False(game.Has(12, 2));
    }

    [Fact]
    public void PollingKeepsItsSequenceAndReportsErrorsAndTimeouts() {
        game.Net.NeedSendAskMessage(1);
        // Ten one-second frames of polling on socket 1 bring no event 600, and messages still get
        // through afterwards.
        for (int i = 0; i < 10; i++) {
            game.Frames(1, 1);
            Thread.Sleep(20);
        }
        Assert.False(game.Has(600, 1));
        game.Net.SendMyMessage(1, 8, new LuaByteBuffer(new byte[] { 0, 0, 0, 42 }));
        Assert.Equal(42, ((ByteBufferForJava)game.WaitFor(8, 1)).ReadInt());

        // Message 500 with an extra int, and then message 601, are each expected to give event 14.
        ByteBufferForJava outOfSequence = Message(500);
        outOfSequence.WriteInt(9);
        game.Net.SendMessageToJava(1, outOfSequence);
        game.WaitFor(14, 1);
        game.Net.SendMessageToJava(1, Message(601));
        game.WaitFor(14, 1);

        game.Net.SendConnect(2);
        game.WaitFor(10, 2);
        game.Net.NeedSendAskMessage(2);
        // Polling the silent socket 2 loses it within 15 one-second frames, and 15 more bring no
        // second 12.
        game.Frames(15, 1);
        game.WaitFor(12, 2);
        game.Frames(15, 1);
        Assert.False(game.Has(12, 2));

        game.Net.NeedSendAskMessage(2);
        // Polling stopped at once never closes socket 2 across 20 frames.
        game.Net.StopAskMessage(2);
        game.Frames(20, 1);
        Assert.False(game.Has(12, 2));
    }

    [Fact]
    public void VoiceComesBackAsAClip() {
        float[] pcm = { 0.5f, -0.25f, 0.125f, 1f };
        byte[] data = new byte[16];
        // Four floats fill the 16 bytes, 2 channels times 2 samples, and the clip must give back
        // the same samples in the same order.
        Buffer.BlockCopy(pcm, 0, data, 0, 16);
        game.Net.SendVoiceMessage(new SoundManager.AudioClipData {
            recordChannels = 2, recordSamples = 2, recordFrequency = 8000, recordData = data }, "u7", 1);

        UserVoiceData voice = (UserVoiceData)game.WaitFor(400, 1);
        Assert.Equal("u7", voice.userId);
        Assert.Equal(new[] { 2, 2, 8000 }, new[] { voice.ac.channels, voice.ac.samples, voice.ac.frequency });
        float[] got = new float[4];
        voice.ac.GetData(got, 0);
        Assert.Equal(pcm, got);
    }

    [Fact]
    public void WwwAndUnloadReachLuaAndQuitClosesTheSockets() {
        HttpListener http = new HttpListener();
        string url = "http://127.0.0.1:" + Game.FreePort() + "/";
        http.Prefixes.Add(url);
        http.Start();
        http.GetContextAsync().ContinueWith(t => {
            t.Result.Response.OutputStream.Write(Encoding.UTF8.GetBytes("hello"));
            t.Result.Response.Close();
        });
        game.Net.WWW(url, (LuaFunction)game.Lua("return function(www) Network.www = www end")[0]);
        // Steps the host until the Lua callback has stored the WWW, for up to 500 tries of 10 ms.
        for (int i = 0; i < 500 && game.Lua("return Network.www")[0] == null; i++) {
            Thread.Sleep(10);
            Host.Step(0);
        }
        Assert.Equal("hello", ((WWW)game.Lua("return Network.www")[0]).text);
        http.Stop();

        game.Net.Unload();
        Assert.Equal(true, game.Lua("return Network.unloaded")[0]);

        Application.Quit();
        // Quit only sets a flag; the next Step returns false and socket 1 is then found closed.
        Assert.False(Host.Step(0));
        Assert.Null(game.Net.GetSocketById(1).Client);
    }

    private static ByteBufferForJava Message(int id) {
        ByteBufferForJava buffer = new ByteBufferForJava();
        buffer.WriteInt(id);
        return buffer;
    }
}

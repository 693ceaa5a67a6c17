/*
 * Manages numbered socket connections and runs two timers on them: a heartbeat that closes a
 * socket after too many unanswered beats, and an ask poll that numbers outgoing messages, checks
 * that incoming ids run in order and raises an event when a reply doesn't arrive. OnInit reads the
 * intervals from GameManager.GameConfigData and starts three coroutines that tick over heartDatas
 * and askDatas. Incoming traffic and local failures are queued as Hashtables through AddEvent or
 * AddEventForJava. Update drains that queue, rewrites some events and hands each one to facade's
 * DispatchMessage command. A socket must be created with SendConnect before heartbeats or asks can
 * be enabled for its id.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using LuaInterface;

namespace LuaFramework {
    public class NetworkManager : Manager {
        /// <summary>
        /// Static, so the sockets and the heartbeat state are shared by every NetworkManager
        /// instance, keyed by the caller-chosen socket id.
        /// </summary>
        private static Dictionary<int, SocketClient> socketDic = new Dictionary<int, SocketClient>();

        //[key:socketId,value:心跳数据]
        private static Dictionary<int, HeartPackageData> heartDatas = new Dictionary<int, HeartPackageData>();
        /// <summary>
        /// HeartSendTime is the number of seconds between sent beats and HeartRecieveTime the
        /// number between reply checks; both are loaded in OnInit and stay 0 until then.
        /// </summary>
        private static float HeartSendTime;
        private static float HeartRecieveTime;

        //[key:socketId,value:请求相应数据]
        private Dictionary<int, AskPackageData> askDatas = new Dictionary<int, AskPackageData>();
        /// <summary>
        /// Seconds of silence before an ask is sent, and seconds to wait for its reply; they are
        /// copied into each AskPackageData when it is created, so a later change doesn't reach
        /// existing entries.
        /// </summary>
        private static float AskWaitTime;
        private static float AskWaitResponseTime;
        /// <summary>
        /// Per-socket ask state: while isWaitingRespose is false, askWaitTime counts toward
        /// setAskWaitTime, and after an ask is sent askWaitResponseTime counts toward
        /// setAskResponseTime instead; noEffect pauses all counting but keeps the ids.
        /// </summary>
        private class AskPackageData{
            private int sendMessageId;
            private int receiveMessageId;
            public bool isWaitingRespose;
            public bool noEffect;
            public float setAskWaitTime;
            public float setAskResponseTime;
            public float askWaitTime;
            public float askWaitResponseTime;
            public AskPackageData(float setAskWaitTime,float setAskResponseTime){
                this.setAskWaitTime=setAskWaitTime;
                this.setAskResponseTime=setAskResponseTime;
            }

            /// <summary>
            /// 获取下一个消息Id,并将消息Id应用于消息
            /// </summary>
            /// <returns>The next send identifier.</returns>
            public int GetNextSendId(){
                // Ids start at 1 after construction or Reset, because sendMessageId starts at 0.
                sendMessageId += 1;

                return sendMessageId;
            }

            /// <summary>
            /// 检查消息Id是否连续
            /// </summary>
            /// <returns><c>true</c>, if receive identifier was checked, <c>false</c> otherwise.</returns>
            public bool CheckReceiveId(int receiveId){
                // Only the exact next id is accepted: if receiveMessageId is 4, an id of 5 returns
                // true and becomes the stored id, while 4, 6 or 7 return false and leave 4 in
                // place.
                if(receiveId==receiveMessageId+1){
                    receiveMessageId = receiveId;
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Called when a matching ask reply arrives; it goes back to counting silence from 0
            /// and leaves the id counters alone.
            /// </summary>
            public void ReTime(){
                isWaitingRespose = false;
                askWaitTime = 0;
                askWaitResponseTime = 0;
            }

            /// <summary>
            /// Full restart used by NeedSendAskMessage; unlike ReTime it also clears noEffect and
            /// both id counters, so numbering starts again at 1.
            /// </summary>
            public void Reset(){
                noEffect = false;
                isWaitingRespose = false;
                sendMessageId = 0;
                receiveMessageId = 0;
                askWaitTime = 0;
                askWaitResponseTime = 0;
            }
        }
        /// <summary>
        /// loseNum counts check intervals in a row with no reply; ReceiveResponseHeartPackage sets
        /// hasResponse and each check clears it.
        /// </summary>
        private class HeartPackageData{
            public int loseNum;
            public int maxLoseNum = 3;
            public bool hasResponse;

            public HeartPackageData(int maxLoseNum){
                this.maxLoseNum = maxLoseNum;
            }
        }
        /// <summary>
        /// Filled by AddEvent and AddEventForJava and drained by Update; enqueue and dequeue are
        /// both done under lock (sEvents).
        /// </summary>
        private static Queue<Hashtable> sEvents = new Queue<Hashtable>();

        /// <summary>
        /// Must run before asks or heartbeats are enabled, since the static intervals are 0 until
        /// here; the three coroutines started below each loop forever. float.Parse throws if a
        /// config value isn't a number.
        /// </summary>
        public void OnInit() {
            HeartSendTime = float.Parse(GameManager.GameConfigData["HeartSendTime"].ToString());
            Util.Log("heart send time:"+HeartSendTime);
            HeartRecieveTime = float.Parse(GameManager.GameConfigData["HeartRecieveTime"].ToString());
            Util.Log("heart recieve time:"+HeartRecieveTime);
            AskWaitTime = float.Parse(GameManager.GameConfigData["AskWaitTime"].ToString());
            Util.Log("ask wait time:"+AskWaitTime);
            AskWaitResponseTime = float.Parse(GameManager.GameConfigData["AskWaitResponseTime"].ToString());
            Util.Log("ask wait response time:"+AskWaitResponseTime);
            StartCoroutine(SendHeartPackage());
            StartCoroutine(CheckResponseHeartPackage());
            StartCoroutine(CheckAskPackage());
        }
        public void WWW(string url, LuaFunction onLoad) {
            StartCoroutine(waitWWW(url, onLoad));
        }

        /// <summary>
        /// Yields until the download finishes, then passes the WWW object itself to the Lua
        /// callback; a null callback just drops the result.
        /// </summary>
        IEnumerator waitWWW(string url, LuaFunction onLoad) {
            WWW www = new WWW(url);
            yield return www;
            if (onLoad != null) onLoad.Call(www);
        }

        /// <summary>
        /// Returns null for any id never passed to SendConnect; the send methods check for this and
        /// drop the message without a log.
        /// </summary>
        public SocketClient GetSocketById(int id){
            if(socketDic.ContainsKey(id))
                return socketDic[id];
            return null;
        }

        private void Awake() {
        }

        // Use this for initialization
        void Start () {
        }

        /// <summary>
        /// 请求连接检查
        /// </summary>
        /// <returns>The ask package data.</returns>
        /// <param name="socketId">Socket identifier.</param>
        private AskPackageData GetAskPackageData(int socketId){
            // Null means ask tracking was never started for this socket, and callers then neither
            // write nor check message ids.
            if(askDatas.ContainsKey(socketId)){
                return askDatas[socketId];
            }
            return null;
        }
        /// <summary>
        /// 开启或重置客户端轮训请求
        /// </summary>
        /// <param name="socketId">Socket identifier.</param>
        public void NeedSendAskMessage(int socketId){
            if(!socketDic.ContainsKey(socketId)){
                Util.Log("this.socket isn't exist");
                return;
            }
            // A repeat call keeps the existing entry, including the intervals captured when it was
            // created, and restarts its cycle and both id counters through Reset.
            if(!askDatas.ContainsKey(socketId)){
                AskPackageData askData = new AskPackageData(AskWaitTime,AskWaitResponseTime);
                askDatas.Add(socketId,askData);
            }else{
                askDatas[socketId].Reset();
            }
             
            Util.Log("socket "+socketId+" begin send ask package");
        }
        /// <summary>
        /// 关闭客户请求
        /// </summary>
        /// <param name="socketId">Socket identifier.</param>
        public void StopAskMessage(int socketId){
            if(!socketDic.ContainsKey(socketId)){
                Util.Log("this.socket isn't exist");
                return;
            }
            if(!askDatas.ContainsKey(socketId)){
                Util.Log("this socket hasn't ask");
                return;
            }
            // Only pauses the entry, which stays in askDatas, so Update still reads and checks the
            // leading id of incoming messages for this socket.
            askDatas[socketId].noEffect =true;
            Util.Log("socket"+socketId+"hasStop");
        }
        /// <summary>
        /// 检查请求,1秒检查一次
        /// </summary>
        /// <returns>The ask package.</returns>
        IEnumerator CheckAskPackage(){
            while(true){
                yield return new WaitForSeconds(1);
                // Each pass adds one second to each active entry. With setAskWaitTime 5 and
                // setAskResponseTime 3, SendAsk runs on the fifth silent pass and the entry
                // switches to waiting; if no valid reply calls ReTime, the third waiting pass
                // raises event key 12 and sets noEffect, which holds until NeedSendAskMessage
                // resets the entry.
                foreach(KeyValuePair<int,AskPackageData> kvp in askDatas){
                    if(!kvp.Value.noEffect){
                        if(kvp.Value.isWaitingRespose){//等待客户端请求的应答
                            kvp.Value.askWaitResponseTime +=1;
                            if(kvp.Value.askWaitResponseTime >= kvp.Value.setAskResponseTime){
                                Util.Log("ask wait response out of time");
                                AskWaitingResposeOutOfTime(kvp.Key);
                                kvp.Value.noEffect=true;
                            }
                        }else{
                            // SendMyMessage and every numbered incoming message in Update also
                            // zero askWaitTime, so steady traffic keeps putting off the ask.
                            kvp.Value.askWaitTime+=1;
                            if(kvp.Value.askWaitTime >= kvp.Value.setAskWaitTime){
                                Util.Log("send ask");
                                SendAsk(kvp.Key);
                                kvp.Value.isWaitingRespose = true;
                            }
                        }
                    }
                }
            }
        }

        private void AskWaitingResposeOutOfTime(int socketId){
            // Queued with a null payload, whereas the heartbeat timeout queues the same key 12
            // with a buffer that holds the key as a short.
            AddEvent(socketId,12,null);
        }
        /// <summary>
        /// 发送请求
        /// </summary>
        /// <param name="socketId">Socket identifier.</param>
        private void SendAsk(int socketId){
            // Only reached from CheckAskPackage, which walks askDatas, so askData is never null.
            AskPackageData askData = GetAskPackageData(socketId);
            ByteBufferForJava buffer = new ByteBufferForJava();
            // The payload is the int 500 followed by the next send id, so an ask takes an id from
            // the same sequence that SendMyMessage uses.
            buffer.WriteInt(500);
            int nextSendId = askData.GetNextSendId();
            buffer.WriteInt(nextSendId);
            Util.Log("------------------------>Next Send id:"+nextSendId);
            SendMessageToJava(socketId,buffer);
        }

        /// <summary>
        /// 开始服务器和客户端端心跳交互，需要包连续丢失最大次数参数
        /// </summary>
        /// <param name="socketId">Socket identifier.</param>
        /// <param name="maxLoseNum">Max lose number.</param>
        public void NeedSendAndRecieveHeartPackage(int socketId,int maxLoseNum){
            if(!socketDic.ContainsKey(socketId)){
                Util.Log("this.socket isn't exist");
                return;
            }
            // Only the first call for a socket takes effect; changing maxLoseNum on a running
            // heartbeat needs StopHeartPackage first.
            if(heartDatas.ContainsKey(socketId)){
                Util.Log("this socket is sending heart package");
                return;
            }
            HeartPackageData heartData = new HeartPackageData(maxLoseNum);
            Util.Log("socket "+socketId+" begin send and recieve heart");
            heartDatas.Add(socketId,heartData);
        }

        /// <summary>
        /// 停止一个Socket的心跳
        /// </summary>
        /// <param name="socketId">Socket identifier.</param>
        public void StopHeartPackage(int socketId){
            // Removing an id that isn't registered does nothing.
            heartDatas.Remove(socketId);
        }
        /// <summary>
        /// 停止所有Socket的心跳
        /// </summary>
        public void StopAllHeartPackage(){
            heartDatas.Clear();
        }
        /// <summary>
        /// 发送心跳包
        /// </summary>
        /// <returns>The heart package.</returns>
        IEnumerator SendHeartPackage(){
            while(true){
                // Sends the int 100 to each registered socket that is connected; disconnected
                // sockets are skipped but keep their entry. The first round goes out at once,
                // before the first wait.
                foreach(KeyValuePair<int,HeartPackageData> kvp in heartDatas){
                    SocketClient getSocket = GetSocketById(kvp.Key);
                    if(getSocket.Client!=null&&getSocket.Client.Connected){
                        ByteBufferForJava buffer = new ByteBufferForJava();
                        buffer.WriteInt(100);
                        getSocket.SendMessageToJave(buffer);
                    }
                }
                yield return new WaitForSeconds(HeartSendTime);
            }
        }

        /// <summary>
        /// 检查心跳包是否丢失，在时间循环的开始一定一个丢失，在第一个接受心跳包之后，进入正常的心跳交互逻辑
        /// </summary>
        /// <returns>The response heart package.</returns>
        IEnumerator CheckResponseHeartPackage(){//检查心跳包回应
            // The first check comes one receive interval after start. After that, every
            // HeartRecieveTime seconds, each connected socket either has its flag set since the
            // last check or counts another miss.
            yield return new WaitForSeconds(HeartRecieveTime);//开始会丢失一次
            while(true){
                foreach(KeyValuePair<int,HeartPackageData> kvp in heartDatas){
                    SocketClient getSocket = GetSocketById(kvp.Key);
                    if(getSocket.Client!=null&&getSocket.Client.Connected){
                        HeartPackageData hpd = kvp.Value;
                        if(!hpd.hasResponse){
                            hpd.loseNum++;
                            Util.Log("==socket--"+kvp.Key+" lose response heart package==");
                            // A socket is closed only after more than maxLoseNum misses in a row:
                            // with maxLoseNum 3 and HeartRecieveTime 5, the fourth empty check
                            // closes it, about 20 seconds after the check that last saw a reply.
                            if(hpd.loseNum > hpd.maxLoseNum){
                                Util.Log("==socket--"+kvp.Key+" lose response heart package"+(hpd.maxLoseNum+1)+"times==");
                                Util.Log("==socket--"+kvp.Key+" must close==");
                                getSocket.Close();

                                // After the close, event key 12 is queued and the miss counter
                                // reset, while the entry stays in heartDatas.
                                int protocal = 12;
                                ByteBuffer buffer = new ByteBuffer();
                                buffer.WriteShort((ushort)protocal);
                                NetworkManager.AddEvent(kvp.Key,protocal,buffer);
                                hpd.loseNum= 0;
                            }
                        }else{
                            // A reply was seen: the flag is consumed, so the next interval needs a
                            // fresh reply, and the miss streak is cleared.
                            hpd.hasResponse = false;
                            hpd.loseNum= 0;
                        }
                    }
                }
                yield return new WaitForSeconds(HeartRecieveTime);
            }
        }

        /// <summary>
        /// Static and only sets a flag; sockets with no heartbeat enabled are ignored.
        /// </summary>
        public static void ReceiveResponseHeartPackage(int socketId){
            if(heartDatas.ContainsKey(socketId)){
                heartDatas[socketId].hasResponse = true;
            }
        }
        /// <summary>
        /// 卸载
        /// </summary>
        public void Unload() {
            CallMethod("Unload");
        }
		/// <summary>
		/// Calls the Lua side under the name "Network" through Util.CallMethod and returns whatever
		/// that call returns.
		/// </summary>
		public object[] CallMethod(string func, params object[] args)
        {
            return Util.CallMethod("Network", func, args);
        }

        /// <summary>
        /// 构造一个csharp的事件对象
        /// </summary>
        /// <param name="socketId"></param>
        /// <param name="_event"></param>
        /// <param name="data"></param>
        public static void AddEvent(int socketId , int _event, ByteBuffer data) {
            // eventType 0 marks a ByteBuffer payload, and AddEventForJava uses 1 for
            // ByteBufferForJava; Update reads eventKey, eventValue and socketId by these exact
            // keys.
            Hashtable hash = new Hashtable();
            hash.Add("eventType",0);
            hash.Add("eventKey",_event);
            hash.Add("eventValue",data);
            hash.Add("socketId",socketId);
            lock (sEvents) sEvents.Enqueue(hash);
        }

        /// <summary>
        /// 构造一个java返回过来的event对象
        /// </summary>
        /// <param name="socketId"></param>
        /// <param name="_event"></param>
        /// <param name="data"></param>
        public static void AddEventForJava(int socketId,int _event ,ByteBufferForJava data) {
            Hashtable hash = new Hashtable();
            hash.Add("eventType",1);
            hash.Add("eventKey",_event);
            hash.Add("eventValue",data);
            hash.Add("socketId",socketId);
            lock (sEvents) sEvents.Enqueue(hash);
        }
        void Update() {
            // Drains all queued events in one frame unless a case returns early; eventKey and
            // eventValue may be rewritten before an event is dispatched.
            if (sEvents.Count > 0) {
                while (sEvents.Count > 0) {
                    Hashtable _event;
                    lock (sEvents) _event = sEvents.Dequeue();
                    int eventKey = (int)_event["eventKey"];
                    switch(eventKey){
                    case 400:
                        // Reads the fields in the order SendVoiceMessage writes them after its
                        // leading int, then replaces the raw buffer with a UserVoiceData holding
                        // the built clip.
                        ByteBufferForJava buffer = (ByteBufferForJava)_event["eventValue"];
                        UserVoiceData uvd = new UserVoiceData();
                        uvd.userId = buffer.ReadString();
                        SoundManager.AudioClipData acd = new SoundManager.AudioClipData();
                        acd.recordChannels = buffer.ReadInt();
                        acd.recordSamples = buffer.ReadInt();
                        acd.recordFrequency = buffer.ReadInt();
                        acd.recordData = buffer.ReadBytes();
                        uvd.ac = SoundManager.CreateClipByData(acd);

                        _event["eventValue"] = uvd;
                        break;
                    // These keys are dispatched unchanged; 12 and 14 are also the keys this class
                    // itself produces for timeouts and id mismatches.
                    case 10:
                    case 11:
                    case 12:
                    case 13:
                    case 14:
                        break;
                    case 600:
                        ByteBufferForJava buffer1 = (ByteBufferForJava)_event["eventValue"];
                        int receiveId = buffer1.ReadInt();
                        Util.Log("------------------->Receive Id:"+receiveId);
                        int socketId = (int)_event["socketId"];
                        AskPackageData askData1 = GetAskPackageData(socketId);
                        // A matching reply id resets the ask timer and returns, so the reply is
                        // not dispatched and any remaining queued events wait for the next frame.
                        // A mismatch becomes key 14 with no payload. With no ask tracking, the
                        // event is dispatched unchanged.
                        if(askData1!=null){//如果没有启动请求服务器功能，就不判断连续性
                            if(askData1.CheckReceiveId(receiveId)){
                                askData1.ReTime();
                                return;
                            }else{
                                Util.Log("receiveId error:"+receiveId+" event:askEvent");
                                _event["eventKey"] = 14;
                                _event ["eventValue"] = null;
                            }
                        }
                        break;
                    // Rewritten to key 14 with no payload, the same form as a locally found id
                    // mismatch.
                    case 601:
                        Util.Log("sendId error");
                        _event["eventKey"] = 14;
                        _event ["eventValue"] = null;
                        break;
                    default:
                        ByteBufferForJava buffer2 = (ByteBufferForJava)_event["eventValue"];

                        //某个flag设置为true，变量一个Dictionary<int,AskPackageData>将连续Id判断出你来
                        int socketId2 = (int)_event["socketId"];
                        // For every other key, when ask tracking exists for the socket, the
                        // payload's first int is taken as the sender's id and is consumed before
                        // dispatch. If the last id was 4, an id of 5 passes, while 6 turns the
                        // event into key 14 and drops its data. With no tracking, nothing is read.
                        AskPackageData askData2 = GetAskPackageData(socketId2);
                        if(askData2!=null){//如果没有启动请求服务器功能，就不判断连续性
                            int receiveId2 = buffer2.ReadInt();
                            Util.Log("------------------->Receive Id:"+receiveId2);
                            askData2.askWaitTime =0;//此消息可以延迟请求消息的发送，也可以作为请求消息同时存在，需要在接受到消息的时候重置请求推送等待时间
                            if(!askData2.CheckReceiveId(receiveId2)){
                                Util.Log("receiveId error:"+receiveId2+" event:"+_event["eventKey"]);
                                _event["eventKey"] = 14;
                                _event ["eventValue"] = null;
                            }
                        }
                        break;
                    }
                    //下一步
                    facade.SendMessageCommand("DispatchMessage", _event);
                }
            }
        }

        /// <summary>
        /// Socket connect.
        /// </summary>
        /// <param name="socketId">Socket identifier.</param>
        public void SendConnect(int socketId) {
            // Creates, registers and stores a SocketClient only for an unknown id; later calls
            // reuse it and call SendConnect on it again.
            SocketClient socket = GetSocketById(socketId);
            if(socket==null){
                socket = new SocketClient(socketId);
                socket.OnRegister();
                socketDic.Add(socketId,socket);
            }
            socket.SendConnect();
        }

        /// <summary>
        /// send a message to Server(ANSI)
        /// </summary>
        /// <param name="buffer"></param>
        public void SendMessage(int socketId,ByteBuffer buffer){
            SocketClient socket = GetSocketById(socketId);
            if(socket!=null){
                socket.SendMessage(buffer);
            }
        }

        /// <summary>
        /// 发送语音消息
        /// </summary>
        /// <param name="acd"></param>
        public void SendVoiceMessage(SoundManager.AudioClipData acd,string userId,int socketId){
            // Layout: int 300, the user id string, channels, samples, frequency, then the sample
            // bytes, which case 400 in Update reads back in the same order.
            if(acd!=null){
                Util.Log("send voice msg");
                ByteBufferForJava buffer = new ByteBufferForJava();

                buffer.WriteInt(300);
                buffer.WriteString(userId);
                buffer.WriteInt(acd.recordChannels);
                buffer.WriteInt(acd.recordSamples);
                buffer.WriteInt(acd.recordFrequency);
                Util.Log("s voice data:channels--"+acd.recordChannels+" samples--"+acd.recordSamples+
                    " frequency--"+acd.recordFrequency);
                buffer.WriteBytes(acd.recordData);

                SendMessageToJava(socketId,buffer);
            }else{
                Util.LogError("audio clip data is null!");
            }
        }

        /// <summary>
        /// 发送客户端主动请求消息
        /// </summary>
        /// <param name="socketId"></param>
        /// <param name="mainId"></param>
        /// <param name="msg"></param>
        public void SendMyMessage(int socketId,int mainId ,LuaByteBuffer msg){
            Util.Log("send clinet msg--->>"+mainId+"<<---");
            ByteBufferForJava buffer = new ByteBufferForJava();
            buffer.WriteInt(mainId);
            // Layout: mainId, then the next send id if ask tracking exists for the socket (even
            // when paused by StopAskMessage), then msg, so the receiver must know whether ids are
            // in use. Sending also zeroes askWaitTime, which puts off the next ask.
            AskPackageData askData = GetAskPackageData(socketId);
            if(askData!=null){
                int nextSendId = askData.GetNextSendId();
                buffer.WriteInt(nextSendId);
                Util.Log("------------------------>Next Send id:"+nextSendId);
                askData.askWaitTime = 0;//重置请求时间
            }
            buffer.WriteBuffer(msg);
            SendMessageToJava(socketId,buffer);
        }

        /// <summary>
        /// 发送Java客户请求消息普通消息
        /// </summary>
        /// <param name="socketId">Socket identifier.</param>
        /// <param name="buffer">Buffer.</param>
        public void SendMessageToJava(int socketId,ByteBufferForJava buffer){
            SocketClient socket = GetSocketById(socketId);
            if(socket!=null){
                socket.SendMessageToJave(buffer);
            }
        }

        void OnDestroy() {
            // Closes each stored socket when this component is destroyed.
            foreach(KeyValuePair<int,SocketClient> kvp in socketDic){
                kvp.Value.Close();
            }
        }
    }
}

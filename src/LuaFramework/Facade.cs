using System;
using System.Collections.Generic;

namespace LuaFramework {
    /// <summary>
    /// Runs the command registered under a name with the body it is sent.
    /// </summary>
    public class Facade {
        public static readonly Facade Instance = new Facade();
        private Dictionary<string, Action<object>> commands = new Dictionary<string, Action<object>>();

        public void RegisterCommand(string name, Action<object> command) {
            commands[name] = command;
        }

        public void SendMessageCommand(string name, object body) {
            Action<object> command;
            if (commands.TryGetValue(name, out command)) command(body);
        }
    }
}

// Stand-in for Unity's Java bridge (not Unity's code): a Java class name is looked up as a C# type
// of the same full name, and calls go to its methods by name.
using System;
using System.Reflection;

namespace UnityEngine {
    public class AndroidJavaObject {
        private readonly object target;

        internal AndroidJavaObject(object target) { this.target = target; }

        public void Call(string methodName, params object[] args) { Invoke(methodName, args); }

        public T Call<T>(string methodName, params object[] args) { return (T)Invoke(methodName, args); }

        private object Invoke(string methodName, object[] args) {
            try {
                return target.GetType().GetMethod(methodName).Invoke(target, args);
            } catch (TargetInvocationException e) {
                throw e.InnerException;
            }
        }
    }

    public class AndroidJavaClass {
        private readonly Type type;

        public AndroidJavaClass(string className) { type = Type.GetType(className, true); }

        public T GetStatic<T>(string fieldName) {
            object value = type.GetField(fieldName).GetValue(null);
            return value is T t ? t : (T)(object)new AndroidJavaObject(value);
        }
    }
}

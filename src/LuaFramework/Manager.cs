using UnityEngine;

namespace LuaFramework {
    /// <summary>
    /// Base of the managers: a component that reaches the facade.
    /// </summary>
    public class Manager : MonoBehaviour {
        protected Facade facade {
            get { return Facade.Instance; }
        }
    }
}

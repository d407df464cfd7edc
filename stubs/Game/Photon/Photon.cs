// Stand-in for Photon PUN. There is no Photon network here: an RPC to others is printed and goes
// nowhere; Receive delivers an RPC as if it came from the team's master client.
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Photon.Pun
{
    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute { }

    public enum RpcTarget { All, Others, MasterClient }

    public class PhotonView : MonoBehaviour
    {
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            Console.WriteLine($"[Photon] RPC {methodName}({string.Join(", ", parameters)}) to {target}");
            if (target == RpcTarget.All) Receive(methodName, parameters);
        }

        /// <summary>Runs the [PunRPC] method of that name and argument count on this object.</summary>
        public void Receive(string methodName, params object[] parameters)
        {
            foreach (Component c in gameObject.components)
            {
                MethodInfo method = c.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(m => m.Name == methodName && m.GetCustomAttribute<PunRPC>() != null && m.GetParameters().Length == parameters.Length);
                if (method == null) continue;
                object[] args = method.GetParameters().Select((p, i) => Convert.ChangeType(parameters[i], p.ParameterType)).ToArray();
                method.Invoke(c, args);
                return;
            }
            throw new MissingMethodException($"No [PunRPC] {methodName} with {parameters.Length} argument(s)");
        }
    }
}

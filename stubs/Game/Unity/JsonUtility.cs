// Stand-in for Unity's JsonUtility, handing on to Newtonsoft.Json: public fields in and out,
// fields missing from the text keep their defaults.
using Newtonsoft.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        public static string ToJson(object obj) => JsonConvert.SerializeObject(obj);
        public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json);
    }
}

// Engine stand-in's Vector4.
using System.Runtime.Serialization;
namespace UnityEngine
{
    [DataContract]
    public struct Vector4
    {
        [DataMember] public float x;
        [DataMember] public float y;
        [DataMember] public float z;
        [DataMember] public float w;

        public Vector4(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }
    }
}

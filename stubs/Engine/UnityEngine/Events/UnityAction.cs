// Engine stand-in: the UnityAction delegates of UnityEngine.Events.
namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);
}

using System;

/// <summary>
/// Settings of a button's wobble effect, set in the inspector.
/// </summary>
[Serializable]
public class WobbleParameters
{
}

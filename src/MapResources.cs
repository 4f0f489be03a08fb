using System;

/// <summary>
/// The resources waiting on the starmap for the ship's cargo.
/// </summary>
[Serializable]
public class MapResources
{
    public int coins;
    public int titanium;
    public int uranium;
    public int capacity;
    public int speed;
}

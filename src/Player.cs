/*
 * A player's id and energy; GetOwnedNodes finds the nodes whose Owner is that id.
 */
using System;
using System.Collections.Generic;

[Serializable]
public class Player
{
    public int id;
    public int energy;

    public List<Node> GetOwnedNodes()
    {
        return GameManager.Instance.GetNodes().FindAll((Node n) => { return n.Owner == id; } );
    }
}

/*
 * Each frame marks the connection hovered when the cursor lies within the manager's connection
 * radius of the segment between its two nodes and neither node is hovered. SetConnect and
 * DelConnect add or remove the two nodes in each other's linkedNodes.
 */
using UnityEngine;

public class Connection : MonoBehaviour
{
    public enum BuildState
    {
        EMPTY,
        CONSTRUCTING,
        DECONSTRUCTING,
        BUILT
    }

    public Node nodeA;
    public Node nodeB;
    public bool allowed = true;
    public bool hovered;
    public BuildState state;
    public int constructingPlayerId = -1;

    void Update()
    {
        // The cursor's distance to the nearest point of the segment between the two nodes.
        var a = Camera.main.WorldToScreenPoint(nodeA.transform.position);
        var b = Camera.main.WorldToScreenPoint(nodeB.transform.position);
        var mouse = Input.mousePosition;
        // along is the cursor's projection as a fraction of a→b: a (100,100), b (300,100) and
        // cursor (200,150) give 0.5, so nearest is (200,100), 50 pixels away; Clamp01 keeps
        // nearest on the segment.
        var along = ((mouse.x - a.x) * (b.x - a.x) + (mouse.y - a.y) * (b.y - a.y)) / ((b.x - a.x) * (b.x - a.x) + (b.y - a.y) * (b.y - a.y));
        var nearest = Vector3.Lerp(a, b, Mathf.Clamp01(along));

        hovered = Vector3.Distance(mouse, nearest) < GameManager.Instance.hoverRadiusCon && !nodeA.hovered && !nodeB.hovered;
    }

    public void SetConnect()
    {
        nodeA.linkedNodes.Add(nodeB);
        nodeB.linkedNodes.Add(nodeA);
    }

    public void DelConnect()
    {
        nodeA.linkedNodes.Remove(nodeB);
        nodeB.linkedNodes.Remove(nodeA);
    }
}

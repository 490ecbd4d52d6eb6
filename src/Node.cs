using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class Node : MonoBehaviour
{
    public int id;
    public int Owner = -1;
    public int Units;
    public int ExpectedUnitDiff;
    public int Nachos;
    public bool hovered;

    // The nodes this one is linked to, kept by Connection.SetConnect and DelConnect.
    public HashSet<Node> linkedNodes = new HashSet<Node>();

    void Update()
    {
        hovered = Vector3.Distance(Input.mousePosition, Camera.main.WorldToScreenPoint(transform.position)) < GameManager.Instance.hoverRadiusNode;

        // While actions are queued, the label also shows the count they predict.
        GetComponentInChildren<TMP_Text>().text = Units + (ExpectedUnitDiff != 0 ? " (" + (Units + ExpectedUnitDiff) + ")" : "");
    }
}

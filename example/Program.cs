// The host's part that Unity plays for the game: it builds the scene in code as a Unity scene would
// hold it, turns typed commands into mouse and key input, runs the engine's frames through the
// stand-in in stubs/ and prints the screen.
using System;
using System.Globalization;
using System.Linq;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Builds the scene that both this console loop and the tests load, so the node and connection
/// values below are what the tests' expected numbers start from.
/// </summary>
public static class Program
{
    /// <summary>
    /// Printed once at start, and in place of a frame for an unknown command, a wrong word count,
    /// or an argument that fails to parse or match.
    /// </summary>
    const string Help = "Commands: at N | at A B | down | up | shift | remove K | finish | wait S";

    // Loads the scene: four nodes some 200 pixels apart, the connections between them and the manager.
    public static GameManager LoadScene()
    {
        var root = new GameObject("Scene");
        var nodeParent = Child(root, "NodeParent");
        var connectionParent = Child(root, "ConnectionParent");

        // x, y, owner, units, Nachos
        int[][] nodes = { new[] { 100, 100, 0, 10, 1 }, new[] { 300, 100, 0, 4, 0 }, new[] { 300, 300, 1, 6, 1 }, new[] { 100, 300, -1, 2, 0 } };
        // Node i becomes the i-th child of NodeParent with id i, so the indexes in connections and
        // GetChild(c[0]) pick the same node; the Label child holds the TMP_Text that Node.Update
        // writes to.
        for(var i = 0; i < nodes.Length; i++)
        {
            var node = Child(nodeParent, "Node " + i).AddComponent<Node>();
            node.transform.position = new Vector3(nodes[i][0], nodes[i][1], 0);
            node.id = i;
            node.Owner = nodes[i][2];
            node.Units = nodes[i][3];
            node.Nachos = nodes[i][4];
            Child(node.gameObject, "Label").AddComponent<TMP_Text>();
        }

        // node A, node B, state, the player building it, allowed (1) or not (0)
        int[][] connections = { new[] { 0, 1, 3, -1, 1 }, new[] { 1, 2, 1, 1, 1 }, new[] { 2, 3, 3, -1, 1 }, new[] { 0, 3, 0, -1, 1 }, new[] { 0, 2, 3, -1, 0 } };
        // The state column is cast to the enum by its order, so 0 is EMPTY, 1 CONSTRUCTING and 3
        // BUILT; 1-2 is being built by player 1, and 0-2 is built but not allowed.
        foreach(var c in connections)
        {
            var connection = Child(connectionParent, "Connection " + c[0] + "-" + c[1]).AddComponent<Connection>();
            connection.nodeA = nodeParent.transform.GetChild(c[0]).GetComponentInChildren<Node>();
            connection.nodeB = nodeParent.transform.GetChild(c[1]).GetComponentInChildren<Node>();
            connection.state = (Connection.BuildState)c[2];
            connection.constructingPlayerId = c[3];
            connection.allowed = c[4] == 1;
        }

        // Added after NodeParent and ConnectionParent, so in hierarchy order every node's and
        // connection's Update, which sets the hovered flags, runs before the manager's in each
        // frame.
        var manager = Child(root, "GameManager").AddComponent<GameManager>();
        manager.NodeParent = nodeParent.transform;
        manager.ConnectionParent = connectionParent.transform;
        var canvas = Child(root, "Canvas");
        manager.energyText = Child(canvas, "Energy").AddComponent<TMP_Text>();
        manager.currentPlayerText = Child(canvas, "CurrentPlayer").AddComponent<TMP_Text>();
        manager.timerText = Child(canvas, "Timer").AddComponent<TMP_Text>();
        // Added in the order Title, Description, Cost, the order PrintScreen joins them in.
        manager.hoverObject = Child(canvas, "Hover");
        foreach(var name in new[] { "Title", "Description", "Cost" })
        {
            Child(manager.hoverObject, name).AddComponent<TMP_Text>();
        }
        manager.hoverObject.SetActive(false);
        manager.actionListParent = Child(canvas, "ActionList").transform;
        // Kept outside root, so EngineLoop never calls behaviours on it; PrintScreen and the
        // remove command read a TMP_Text and a Button from each ActionList item, the two children
        // given here.
        manager.actionListItemPrefab = new GameObject("ActionListItem");
        Child(manager.actionListItemPrefab, "Text").AddComponent<TMP_Text>();
        Child(manager.actionListItemPrefab, "Remove").AddComponent<Button>();
        manager.finishTurnBtn = Child(canvas, "FinishTurn").AddComponent<Button>();
        manager.players = new List<Player> { new Player { id = 0 }, new Player { id = 1 } };
        // The first frame's turn change hands the first turn to player 0.
        manager.currentPlayer = 1;

        // Load runs Awake and Start, so every field above must be set first; behaviours under the
        // inactive Hover object are skipped.
        EngineLoop.Load(root);
        return manager;
    }

    /// <summary>
    /// Appends the new object as the last child, so the order of Child calls fixes both GetChild
    /// indexes and the order the loop updates behaviours in.
    /// </summary>
    static GameObject Child(GameObject parent, string name)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent.transform);
        return child;
    }

    public static void Main()
    {
        var manager = LoadScene();
        Console.WriteLine(Help);
        // One frame before any input starts the first turn and prints the first screen.
        Step(manager, 1f / 60);
        string line;
        while((line = Console.ReadLine()) != null)
        {
            // Extra spaces are dropped; a blank line has no first word and falls to default.
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var seconds = 1f / 60;
            try
            {
                switch(words.FirstOrDefault())
                {
                    // at N puts the cursor on node N, since world and screen points coincide; at A
                    // B puts it midway, so at 0 1 gives (200, 100), the middle of connection 0-1.
                    case "at" when words.Length == 2:
                        Input.mousePosition = NodeAt(manager, words[1]);
                        break;
                    case "at" when words.Length == 3:
                        Input.mousePosition = Vector3.Lerp(NodeAt(manager, words[1]), NodeAt(manager, words[2]), 0.5f);
                        break;
                    case "down":
                    case "up":
                        // Only the held flag changes here; the press or release is seen in the
                        // following Step, against the frame before.
                        Input.leftButtonHeld = words[0] == "down";
                        break;
                    case "shift":
                        if(!Input.keysHeld.Remove(KeyCode.LeftShift))
                        {
                            Input.keysHeld.Add(KeyCode.LeftShift);
                        }
                        break;
                    case "remove" when words.Length == 2:
                        // K indexes the printed queue; an index past the end throws
                        // ArgumentOutOfRangeException, an ArgumentException, caught below.
                        manager.actionListParent.GetChild(int.Parse(words[1])).GetComponentInChildren<Button>().onClick.Invoke();
                        break;
                    case "finish":
                        manager.finishTurnBtn.onClick.Invoke();
                        break;
                    case "wait" when words.Length == 2:
                        // The whole wait goes into one frame; invariant culture makes 0.5 parse
                        // the same on any locale.
                        seconds = float.Parse(words[1], CultureInfo.InvariantCulture);
                        break;
                    default:
                        Console.WriteLine(Help);
                        continue;
                }
            }
            catch(Exception e) when (e is FormatException || e is ArgumentException || e is InvalidOperationException)
            {
                // int.Parse gives FormatException, and NodeAt's First an InvalidOperationException
                // for an id no node has; either way no frame runs.
                Console.WriteLine(Help);
                continue;
            }
            Step(manager, seconds);
        }
    }

    // Nodes write their labels, and the manager its HUD, before the manager's changes of the same
    // frame. A second frame, in which no time passes, lets the screen show the frame's outcome.
    static void Step(GameManager manager, float seconds)
    {
        EngineLoop.Frame(seconds);
        EngineLoop.Frame(0);
        PrintScreen(manager);
    }

    static Vector3 NodeAt(GameManager manager, string id)
    {
        return manager.GetNodes().First((Node n) => { return n.id == int.Parse(id); } ).transform.position;
    }

    static void PrintScreen(GameManager manager)
    {
        // Each screen starts with "---- ", which the tests split the output on.
        Console.WriteLine("---- " + manager.currentPlayerText.text + " " + manager.timerText.text + " energy " + manager.energyText.text + (Input.GetKey(KeyCode.LeftShift) ? " (shift held)" : ""));
        if(manager.hoverObject.activeSelf)
        {
            Console.WriteLine("hover: " + string.Join(" | ", manager.hoverObject.GetComponentsInChildren<TMP_Text>().Select((TMP_Text t) => { return t.text.Replace("\n", " "); } )));
        }
        for(var i = 0; i < manager.actionListParent.childCount; i++)
        {
            Console.WriteLine("queued " + i + ": " + manager.actionListParent.GetChild(i).GetComponentInChildren<TMP_Text>().text);
        }
        manager.GetNodes().ForEach((Node n) => { Console.WriteLine("node " + n.id + " owner " + n.Owner + ": " + n.GetComponentInChildren<TMP_Text>().text); } );
        manager.GetConnections().ForEach((Connection c) =>
        {
            Console.WriteLine("connection " + c.nodeA.id + "-" + c.nodeB.id + " " + c.state + (c.allowed ? "" : " not allowed") + (c.hovered ? " <- hovered" : ""));
        });
    }
}

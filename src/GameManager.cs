/*
 * Runs a turn-based strategy game on a graph of nodes and connections. Players drag between nodes
 * or click connections to queue actions, and a turn runs the queue when the finish button is
 * pressed or the round timer runs out. Update reads the mouse, asks CalcActionBetweenNodes what
 * the gesture would do, shows that in a hover panel and queues it through PushNewAction.
 * PushNewAction checks the queue's total energy, then PushAction adds a list entry and previews
 * unit changes on the nodes. ExecuteTurn applies each queued action with ExecuteAction, clears the
 * queue and previews, then passes the turn to the next player id, completing that player's pending
 * constructions and granting energy and units. Nodes and connections are read fresh from the
 * children of NodeParent and ConnectionParent on each lookup, and one instance is kept in
 * Instance.
 */
using TMPro;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using System;

/// <summary>
/// ExecuteAlways makes Awake and Update run in the editor too, which is why the play-only steps
/// below check Application.isPlaying.
/// </summary>
[ExecuteAlways]
public class GameManager : MonoBehaviour
{
    /// <summary>
    /// Every node and connection lookup searches the children of these two parents, so objects
    /// placed elsewhere in the scene are invisible to the game logic.
    /// </summary>
    public Transform ConnectionParent;
    public GameObject ConnectionPrefab;
    public Transform NodeParent;
    public GameObject NodePrefab;

    /// <summary>
    /// Update hides this panel every frame and shows it again only while a drag or a hovered
    /// connection yields an action. Its first three TMP_Text children, in hierarchy order, receive
    /// the action title, description and energy cost.
    /// </summary>
    public GameObject hoverObject;
    public TMP_Text energyText;
    public TMP_Text currentPlayerText;
    public TMP_Text timerText;
    /// <summary>
    /// Each queued action gets one instance of this prefab under actionListParent, and ExecuteTurn
    /// destroys all children of that parent once the queue has run.
    /// </summary>
    public GameObject actionListItemPrefab;
    public Transform actionListParent;
    public Button finishTurnBtn;

    /// <summary>
    /// Players are looked up by id, not by index. ExecuteTurn steps currentPlayer by one and wraps
    /// to 0 when no player matches, so turn order follows consecutive ids starting at 0.
    /// </summary>
    [SerializeField]
    public List<Player> players;
    
    /// <summary>
    /// With -1, or any id matching no player, Update skips the timer and HUD, and ExecuteTurn logs
    /// a warning and returns without changing anything.
    /// </summary>
    public int currentPlayer = -1; 
    
    /// <summary>
    /// Node where the current drag began; it is set on mouse down only when the hovered node
    /// belongs to currentPlayer.
    /// </summary>
    public Node pressedNode;
    /// <summary>
    /// Connection hovered at mouse down; a release queues its action only over this same
    /// connection.
    /// </summary>
    public Connection pressedCon;

    /// <summary>
    /// Seconds left in the turn, counted down in Update during play and reset to roundTime by a
    /// completed ExecuteTurn. Because it starts at 0, the first played frame with a valid current
    /// player drops it below zero and calls ExecuteTurn.
    /// </summary>
    private float timer = 0.0f; 

    /// <summary>
    /// While held, the half-unit variants and EXPLODE_CON are chosen instead of the all-unit
    /// variants and DESTRUCT_CON.
    /// </summary>
    public KeyCode altActionKey = KeyCode.LeftShift;

    public float zoomSpeed = 20.0f;
    public float minFOV = 20f;
    public float maxFOV = 80f;

    /// <summary>
    /// Turn length in seconds; 90 is shown as [1:30].
    /// </summary>
    public float roundTime = 90.0f;
    
    public bool regenerateOnChange = false;

    /// <summary>
    /// Actions queued for the current turn. Their total cost is not stored; Update, PushNewAction
    /// and ExecuteTurn each re-sum it from ActionTypeEnergyUsage.
    /// </summary>
    [SerializeField]
    public List<Action> actions = new List<Action>();
    
    [HideInInspector] public float minConnectionLength = 6.0f;
    [HideInInspector] public float maxConnectionLength = 6.0f;
    [HideInInspector] public int nodeCount = 100;
    [HideInInspector] public int hoverRadiusCon = 50;
    [HideInInspector] public int hoverRadiusNode = 50;
    [HideInInspector] public int selectedLevel = -1;

    [SerializeField]
    [HideInInspector]
    public List<LevelData> levels = new List<LevelData>();

    /// <summary>
    /// ActionTypeDescription, ActionTypeText and ActionTypeEnergyUsage each hold an entry for all
    /// ten ActionType values, so indexing any of them with an action's type never throws
    /// KeyNotFoundException.
    /// </summary>
    public Dictionary<ActionType, string> ActionTypeDescription = new Dictionary<ActionType, string>()
    {
        { ActionType.NONE, "You should really never see this O_o \n(-1 Turn)" },
        { ActionType.MOVE_HALF_UNITS, "Read that title again... \n(1 Turn)" },
        { ActionType.MOVE_ALL_UNITS, "Read that title again... \n(1 Turn)" },
        { ActionType.ATTACK_NODE_WITH_HALF, "Read that title again... \n(1 Turn)" },
        { ActionType.ATTACK_NODE_WITH_ALL, "Read that title again... \n(1 Turn)" },
        { ActionType.ATTACK_CON_WITH_HALF, "Attacks the enemy node using half of your Units to break the pending connection \n(1 Turn)" },
        { ActionType.ATTACK_CON_WITH_ALL, "Attacks the enemy node using all of your Units to break the pending connection \n(1 Turn)" },
        { ActionType.CONSTRUCT_CON, "Begins construction of a connection \n(2 Turns)" },
        { ActionType.DESTRUCT_CON, "Begins deconstruction of a connection \n(2 Turns)" },
        { ActionType.EXPLODE_CON, "Begins blazingly fast deconstruction of a connection \n(1 Turn)" }
    };
    
    public Dictionary<ActionType, string> ActionTypeText = new Dictionary<ActionType, string>()
    {
        { ActionType.NONE, "" },
        { ActionType.MOVE_HALF_UNITS, "Move troops (1/2)" },
        { ActionType.MOVE_ALL_UNITS, "Move troops" },
        { ActionType.ATTACK_NODE_WITH_HALF, "Attack (1/2)" },
        { ActionType.ATTACK_NODE_WITH_ALL, "Attack" },
        { ActionType.ATTACK_CON_WITH_HALF, "Interrupt Construction (1/2)" },
        { ActionType.ATTACK_CON_WITH_ALL, "Interrupt Construction" },
        { ActionType.CONSTRUCT_CON, "Construct" },
        { ActionType.DESTRUCT_CON, "Destruct" },
        { ActionType.EXPLODE_CON, "Explode (immediately)" }
    };

    /// <summary>
    /// Every action costs 1 except NONE at 0 and EXPLODE_CON at 2. Example: two moves plus an
    /// explode cost 4.
    /// </summary>
    public Dictionary<ActionType, int> ActionTypeEnergyUsage = new Dictionary<ActionType, int>()
    {
        { ActionType.NONE, 0 },
        { ActionType.MOVE_HALF_UNITS, 1 },
        { ActionType.MOVE_ALL_UNITS, 1 },
        { ActionType.ATTACK_NODE_WITH_HALF, 1 },
        { ActionType.ATTACK_NODE_WITH_ALL, 1 },
        { ActionType.ATTACK_CON_WITH_HALF, 1},
        { ActionType.ATTACK_CON_WITH_ALL, 1},
        { ActionType.CONSTRUCT_CON, 1},
        { ActionType.DESTRUCT_CON, 1},
        { ActionType.EXPLODE_CON, 2 }
    };
    
    /// <summary>
    /// Serializable level snapshot stored in levels. ConnectionData names its end nodes by index
    /// into the same level's nodes list, and allowed defaults to true.
    /// </summary>
    [Serializable]
    public class LevelData
    {
        [Serializable]
        public class NodeData
        {
            public Vector3 position;
            public int owner;
            public int units;
        }
        [Serializable]
        public class ConnectionData
        {
            public int nodeAIndex;
            public int nodeBIndex;
            public bool allowed = true;
        }
        public float minConnectionLength;
        public float maxConnectionLength;
        public List<NodeData> nodes = new List<NodeData>();
        public List<ConnectionData> connections = new List<ConnectionData>();
    }
    
    /// <summary>
    /// A queued action. Being a struct, the value stored in actions is a copy, and List.Remove
    /// finds it again by field-wise equality.
    /// </summary>
    [Serializable]
    public struct Action
    {
        /// <summary>
        /// Chosen by CalcActionBetweenNodes when queued. ExecuteAction recomputes it from the other
        /// fields and skips the action if the result no longer matches.
        /// </summary>
        public ActionType intendedAction;
        public bool onConnection;
        public bool altAction;
        public int nodeFromId;
        public int nodeToId;
        public int amount;
        public int player;
        /// <summary>
        /// Units that PushAction's preview attributed to this action. They are added back to or
        /// taken from the nodes when the action is removed from the queue.
        /// </summary>
        public int tempDaniel;
    }

    public enum ActionType
    {
        /// <summary>
        /// Returned when no action applies; PushNewAction never queues it.
        /// </summary>
        NONE,
        MOVE_HALF_UNITS,
        MOVE_ALL_UNITS,
        ATTACK_NODE_WITH_HALF,
        ATTACK_NODE_WITH_ALL,
        ATTACK_CON_WITH_HALF,
        ATTACK_CON_WITH_ALL,
        CONSTRUCT_CON,
        DESTRUCT_CON,
        EXPLODE_CON
    }

    /// <summary>
    /// Set by the first Awake; later instances leave it unchanged.
    /// </summary>
    public static GameManager Instance { get; private set; }
    
    private void Awake()
    {
        // A second manager destroys itself in play mode; in the editor it only returns, so nothing
        // is deleted from the scene.
        if(Instance != null && Instance != this)
        {
            if(Application.isPlaying)
            {
                Destroy(this.gameObject);
            }
            return;
        }

        else {
            Instance = this;
        }

        if(Application.isPlaying)
        {
            // Keeps the manager across scene loads, which applies only during play.
            DontDestroyOnLoad(this.gameObject);
        }
        
        // Every connection's DelConnect runs before any connection's SetConnect.
        GetConnections().ForEach((Connection obj) => { obj.DelConnect(); });
        GetConnections().ForEach((Connection obj) => { obj.SetConnect(); });
    }

    private void Start()
    {
        // The finish button ends the turn through the same ExecuteTurn that the timer uses.
        finishTurnBtn.onClick.AddListener(ExecuteTurn);
    }

    void Update()
    {
        // The panel is hidden first, so it stays visible only if this frame's drag or connection
        // hover sets it active again; the activeSelf check further down depends on this.
        hoverObject.SetActive(false);

        // Null when currentPlayer matches no player, for example -1.
        var cplayer = players.Find((Player p) => { return p.id == currentPlayer; } );

        // Cost of the whole queue, used for the energy bar below.
        var totalEnergyCost = 0;
        actions.ForEach((Action a) => { totalEnergyCost += ActionTypeEnergyUsage[a.intendedAction]; });
        
        if(cplayer != null && Application.isPlaying) {
            timer -= Time.deltaTime;
            // A completed ExecuteTurn resets timer to roundTime; returning skips the rest of this
            // frame's input handling.
            if(timer < 0.0f)
            {
                ExecuteTurn();
                return;
            }
            // Minutes and zero-padded seconds from the truncated timer; 65.7 becomes 65 and is
            // shown as [1:05].
            timerText.text = "[" + ((int)timer / 60).ToString() + ":" + ((int)timer % 60 < 10 ? "0" : "") + string.Format("{0}", (int)timer % 60) + "]";
            // Remaining energy as boxes followed by queued cost as dashes. Example: energy 5 and
            // cost 2 give □□□--. Cost 7 gives no boxes and 5 dashes, because both counts are
            // clamped.
            energyText.text = String.Concat(Enumerable.Repeat("□", Math.Max(0, cplayer.energy - totalEnergyCost))) + String.Concat(Enumerable.Repeat("-", Math.Min(cplayer.energy, totalEnergyCost)));
            currentPlayerText.text = "[ Player " + currentPlayer + " ]";
        }

        if(Input.GetMouseButtonDown(0))
        {
            // A drag can start only on a hovered node owned by the current player. Otherwise
            // pressedNode becomes null and the drag branches below do nothing.
            pressedNode = GetNodes().Find((Node n) => { return n.hovered && n.Owner == currentPlayer; } );
        }
        
        if(Input.GetMouseButton(0) && pressedNode != null)
        {
            // Any other hovered node can be the target, whoever owns it; CalcActionBetweenNodes
            // decides what the drag would do.
            var toNode = GetNodes().Find((Node n) => { return n.hovered && n != pressedNode; } );
            if(toNode)
            {
                var connection = GetConnections().Find((Connection c) => { return (c.nodeA == pressedNode && c.nodeB == toNode) || (c.nodeB == pressedNode && c.nodeA == toNode); } );
                var action = CalcActionBetweenNodes(currentPlayer, pressedNode.id, toNode.id, Input.GetKey(altActionKey));
                
                hoverObject.GetComponentsInChildren<TMP_Text>()[0].text = ActionTypeText[action];
                hoverObject.GetComponentsInChildren<TMP_Text>()[1].text = ActionTypeDescription[action];
                hoverObject.GetComponentsInChildren<TMP_Text>()[2].text = String.Concat(Enumerable.Repeat("□", ActionTypeEnergyUsage[action]));
                
                hoverObject.SetActive(true);

                // The highlight needs an existing, allowed connection, while the panel above is
                // shown whatever action came back.
                if(connection != null && connection.allowed)
                {
                    connection.hovered = true;
                }
            }
        }
        // On release over another node, the action is queued only across an existing, allowed
        // connection. PushNewAction can still refuse it, for example when it is NONE or exceeds
        // the energy.
        if(Input.GetMouseButtonUp(0) && pressedNode != null)
        {
            var toNode = GetNodes().Find((Node n) => { return n.hovered && pressedNode != n; } );
            if(toNode)
            {
                var connection = GetConnections().Find((Connection c) => { return (c.nodeA == pressedNode && c.nodeB == toNode) || (c.nodeB == pressedNode && c.nodeA == toNode); } );
                
                if(connection != null && connection.allowed)
                {
                    PushNewAction(pressedNode.id, toNode.id);
                }
            }
        }

        // Connection hovering is handled only when no node drag is showing the panel, so a drag
        // takes precedence.
        if(!hoverObject.activeSelf)
        {
            var hoveredCon = GetConnections().Find((Connection c) => { return c.hovered; } );
            // As with nodes, a click on a connection queues its action when released on it.
            if(Input.GetMouseButtonDown(0))
            {
                pressedCon = hoveredCon;
            }
            if(hoveredCon != null)
            {
                // The release must happen over the connection hovered at mouse down, so releasing
                // over a different connection queues nothing.
                if(Input.GetMouseButtonUp(0) && hoveredCon == pressedCon)
                {
                    PushNewAction(hoveredCon.nodeA.id, hoveredCon.nodeB.id, true);
                }
                // nodeA is passed as the source. With onConnection the result depends only on the
                // build state and on who owns both ends, so the order of the ends makes no
                // difference.
                var action = CalcActionBetweenNodes(currentPlayer, hoveredCon.nodeA.id, hoveredCon.nodeB.id, Input.GetKey(altActionKey), true);
                // The panel appears for a hovered connection only if some action applies.
                if(action != ActionType.NONE)
                {
                    hoverObject.GetComponentsInChildren<TMP_Text>()[0].text = ActionTypeText[action];
                    hoverObject.GetComponentsInChildren<TMP_Text>()[1].text = ActionTypeDescription[action];
                    hoverObject.GetComponentsInChildren<TMP_Text>()[2].text = String.Concat(Enumerable.Repeat("□", ActionTypeEnergyUsage[action]));
                    
                    hoverObject.SetActive(true);
                }
            }
        }
    }
    
    /// <summary>
    /// Decides what a player's gesture from nodeFrom to nodeTo would do. It looks the nodes up by
    /// id and the connection in either direction. Example: over a BUILT connection from an own node
    /// to another player's node it returns ATTACK_NODE_WITH_ALL, or ATTACK_NODE_WITH_HALF with
    /// altAction.
    /// </summary>
    public ActionType CalcActionBetweenNodes(int player, int nodeFromId, int nodeToId, bool altAction = false, bool onConnection = false)
    {
        var nodeTo = GetNodes().Find((Node n) => { return n.id == nodeToId; } );
        var nodeFrom = GetNodes().Find((Node n) => { return n.id == nodeFromId; } );
        var connection = GetConnections().Find((Connection c) => { return (c.nodeA == nodeTo && c.nodeB == nodeFrom) || (c.nodeA == nodeFrom && c.nodeB == nodeTo); } );
        
        // A missing or disallowed connection rules out every action.
        if(connection == null || !connection.allowed)
        {
            return ActionType.NONE;
        }
        
        // For clicks on a connection, a BUILT link between two own nodes can be destructed, or
        // exploded with alt. An EMPTY link touching at least one own node can be constructed.
        // Anything else falls through to NONE at the end.
        if(onConnection)
        {
            if(connection.state == Connection.BuildState.BUILT && nodeFrom.Owner == player && nodeTo.Owner == player)
            {
                if(!altAction)
                {
                    return ActionType.DESTRUCT_CON;
                }
                return ActionType.EXPLODE_CON;
            }
            if(connection.state == Connection.BuildState.EMPTY && (nodeFrom.Owner == player || nodeTo.Owner == player))
            {
                return ActionType.CONSTRUCT_CON;
            }
        }
        
        else if(nodeFrom.Owner == player)
        {
            // Between two own nodes, an EMPTY link can be built, units move over a BUILT one, and
            // nothing is possible while the link is being built or torn down.
            if(nodeTo.Owner == player)
            {
                switch(connection.state)
                {
                    case Connection.BuildState.EMPTY:
                        return ActionType.CONSTRUCT_CON;
                    case Connection.BuildState.DECONSTRUCTING:
                        return ActionType.NONE;
                    case Connection.BuildState.CONSTRUCTING:
                        return ActionType.NONE;
                    case Connection.BuildState.BUILT:
                        if(!altAction)
                        {
                            return ActionType.MOVE_ALL_UNITS;
                        }
                        return ActionType.MOVE_HALF_UNITS;
                }
            }
            else if(nodeTo.Owner >= 0)
            {
                // The target belongs to another player (owner 0 or above): a CONSTRUCTING link can
                // be interrupted, and a BUILT one carries an attack.
                switch(connection.state)
                {
                    case Connection.BuildState.EMPTY:
                        return ActionType.CONSTRUCT_CON;
                    case Connection.BuildState.CONSTRUCTING:
                        if(!altAction)
                        {
                            return ActionType.ATTACK_CON_WITH_ALL;
                        }
                        return ActionType.ATTACK_CON_WITH_HALF;
                    case Connection.BuildState.DECONSTRUCTING:
                        return ActionType.NONE;
                    case Connection.BuildState.BUILT:
                        if(!altAction)
                        {
                            return ActionType.ATTACK_NODE_WITH_ALL;
                        }
                        return ActionType.ATTACK_NODE_WITH_HALF;
                }
            }
            else{
                // A target with a negative owner is treated like an own node, so units can move
                // onto it over a BUILT link.
                switch(connection.state)
                {
                    case Connection.BuildState.EMPTY:
                        return ActionType.CONSTRUCT_CON;
                    case Connection.BuildState.DECONSTRUCTING:
                        return ActionType.NONE;
                    case Connection.BuildState.CONSTRUCTING:
                        return ActionType.NONE;
                    case Connection.BuildState.BUILT:
                        if(!altAction)
                        {
                            return ActionType.MOVE_ALL_UNITS;
                        }
                        return ActionType.MOVE_HALF_UNITS;
                }
            }
        }
        
        // Also reached whenever the source node isn't the player's own.
        return ActionType.NONE;
    }

    public List<Node> GetNodes()
    {
        // Scans NodeParent's children on every call, so results always match the current
        // hierarchy; most methods here call it several times per action.
        return NodeParent.GetComponentsInChildren<Node>().ToList();
    }

    /// <summary>
    /// Returns an empty list when ConnectionParent isn't assigned, so callers such as Awake in the
    /// editor can iterate without checks.
    /// </summary>
    public List<Connection> GetConnections()
    {
        if(ConnectionParent != null)
        {
            return ConnectionParent.GetComponentsInChildren<Connection>()?.ToList() ?? new List<Connection>();
        }
        return new List<Connection>();
    }

    /// <summary>
    /// Completes work started by the current player: CONSTRUCTING becomes BUILT with SetConnect,
    /// and DECONSTRUCTING becomes EMPTY with DelConnect. ExecuteTurn calls it after advancing
    /// currentPlayer, so the work finishes when its starter's next turn begins, one full round
    /// later.
    /// </summary>
    public void UpdateConstructions()
    {
        foreach(var connection in GetConnections())
        {
            if(connection.constructingPlayerId == currentPlayer)
            {
                if(connection.state == Connection.BuildState.CONSTRUCTING)
                {
                    connection.state = Connection.BuildState.BUILT;
                    connection.SetConnect();
                }
                else if(connection.state == Connection.BuildState.DECONSTRUCTING)
                {
                    connection.state = Connection.BuildState.EMPTY;
                    connection.DelConnect();
                }
                // Cleared whatever the state, so each started job is processed only once.
                connection.constructingPlayerId = -1;
            }
        }
    }

    public void ExecuteTurn()
    {
        // Runs the queue for currentPlayer and hands the turn on. If the player is missing or the
        // queue costs more than the player's energy, nothing changes and the timer is not reset
        // either.
        var player = players.Find((Player p) => { return p.id == currentPlayer; } );

        if(player == null)
        {
            Debug.LogWarning("Player " + currentPlayer + " not found!");
            return;
        }

        var totalEnergyCost = 0;
        actions.ForEach((Action a) => { totalEnergyCost += ActionTypeEnergyUsage[a.intendedAction]; });

        if(totalEnergyCost > player.energy)
        {
            Debug.Log("Insuficcient Energy for Turn! (needs " + totalEnergyCost + " has " + player.energy + ")");
            return;
        }

        // Actions run in queue order, and ExecuteAction checks each one against the board as the
        // earlier actions left it.
        actions.ForEach((Action a) => { ExecuteAction(a); });

        // Object.Destroy is deferred to the end of the frame, so childCount and the child indices
        // stay stable while this loop runs.
        for(var i = 0; i < actionListParent.childCount; i++)
        {
            Destroy(actionListParent.GetChild(i).gameObject);
        }
        // Clears the preview offsets on every node that a queued action touched, before the queue
        // is emptied.
        actions.ForEach((Action action) => {
            var nodeTo = GetNodes().Where(n => n.id == action.nodeToId).First();
            var nodeFrom = GetNodes().Where(n => n.id == action.nodeFromId).First();
            nodeTo.ExpectedUnitDiff = 0;
            nodeFrom.ExpectedUnitDiff = 0;
        });

        actions.Clear();

        // Moves to the next id; when no player has it, the turn wraps to player 0. Example: with
        // players 0 and 1, id 2 follows player 1, isn't found, and player 0 plays.
        currentPlayer++;
        var nextPlayer = players.Find((Player p) => { return p.id == currentPlayer; } );

        if(nextPlayer == null)
        {
            currentPlayer = 0;
        }
        // Runs for the incoming player, finishing that player's constructions and deconstructions
        // from the previous turn.
        UpdateConstructions();
        
        nextPlayer = players.Find((Player p) => { return p.id == currentPlayer; } );
        // Energy is reset rather than accumulated: 3 plus the Nachos of every owned node. Example:
        // owned nodes with Nachos 1 and 2 give energy 6, and those nodes gain 5 and 10 units.
        nextPlayer.energy = 3;

        nextPlayer.GetOwnedNodes().ForEach((Node node) =>
        {
            nextPlayer.energy += node.Nachos;
            
            if(node.Nachos > 0)
            {
                node.Units += 5 * node.Nachos;
            }
        });
        // The timer restarts only after a completed turn.
        timer = roundTime;
    }

    /// <summary>
    /// Adds an action to the queue, creates its list entry with a remove button, and previews its
    /// effect in the two nodes' ExpectedUnitDiff. Preview amounts use the source's Units plus
    /// earlier offsets, so queued actions chain.
    /// </summary>
    public void PushAction(Action action)
    {
        var ui = Instantiate(actionListItemPrefab, actionListParent);
        ui.GetComponentInChildren<TMP_Text>().text = ActionTypeText[action.intendedAction] + " (" + action.nodeFromId + ">" + action.nodeToId + ")";
        // The listener captures the variable action rather than a snapshot, so it sees the
        // tempDaniel value written below. It removes the matching queued copy and reverses this
        // action's preview before destroying the entry.
        ui.GetComponentInChildren<Button>().onClick.AddListener(() =>
        {
            actions.Remove(action);
            var nodeTo = GetNodes().Where(n => n.id == action.nodeToId).First();
            var nodeFrom = GetNodes().Where(n => n.id == action.nodeFromId).First();
            switch(action.intendedAction)
            {
                case ActionType.MOVE_HALF_UNITS:
                    // Undoing a move returns the units to the source and takes them back from the
                    // target.
                    nodeFrom.ExpectedUnitDiff += action.tempDaniel;
                    nodeTo.ExpectedUnitDiff -= action.tempDaniel;
                    break;
                case ActionType.MOVE_ALL_UNITS:
                    nodeFrom.ExpectedUnitDiff += action.tempDaniel;
                    nodeTo.ExpectedUnitDiff -= action.tempDaniel;
                    break;
                case ActionType.ATTACK_NODE_WITH_HALF:
                case ActionType.ATTACK_CON_WITH_HALF:
                    // Undoing an attack returns the units to the source and restores the target,
                    // which the preview had reduced.
                    nodeFrom.ExpectedUnitDiff += action.tempDaniel;
                    nodeTo.ExpectedUnitDiff += action.tempDaniel;
                    break;
                case ActionType.ATTACK_NODE_WITH_ALL:
                case ActionType.ATTACK_CON_WITH_ALL:
                    nodeFrom.ExpectedUnitDiff += action.tempDaniel;
                    nodeTo.ExpectedUnitDiff += action.tempDaniel;
                    break;
            }
            Destroy(ui);

        });

        var nodeFrom = GetNodes().Where(n => n.id == action.nodeFromId).First();
        var nodeTo = GetNodes().Where(n => n.id == action.nodeToId).First();
        
        switch(action.intendedAction)
        {
            case ActionType.MOVE_HALF_UNITS:
                // Uses the integer half of the source's expected units. Example: Units 10 and
                // offset 0 give the target +5, tempDaniel 5 and a source offset of -5, leaving 5
                // expected at the source.
                nodeTo.ExpectedUnitDiff += (nodeFrom.Units + nodeFrom.ExpectedUnitDiff) / 2;
                action.tempDaniel += (nodeFrom.Units + nodeFrom.ExpectedUnitDiff) / 2;
                nodeFrom.ExpectedUnitDiff -= (nodeFrom.Units + nodeFrom.ExpectedUnitDiff) / 2;
                break;
            case ActionType.MOVE_ALL_UNITS:
                // Moves everything expected at the source, so its offset ends at minus its Units.
                // Example: after a half move from 10, 5 remain expected; this adds 5 to the target
                // and sets the source offset to -10.
                nodeTo.ExpectedUnitDiff += nodeFrom.Units + nodeFrom.ExpectedUnitDiff;
                action.tempDaniel += nodeFrom.Units + nodeFrom.ExpectedUnitDiff;
                nodeFrom.ExpectedUnitDiff -= nodeFrom.Units + nodeFrom.ExpectedUnitDiff;
                break;
            case ActionType.ATTACK_NODE_WITH_HALF:
            case ActionType.ATTACK_CON_WITH_HALF:
                // An attack subtracts from the target's expectation instead of adding to it.
                nodeTo.ExpectedUnitDiff -= (nodeFrom.Units + nodeFrom.ExpectedUnitDiff) / 2;
                action.tempDaniel += (nodeFrom.Units + nodeFrom.ExpectedUnitDiff) / 2;
                nodeFrom.ExpectedUnitDiff -= (nodeFrom.Units + nodeFrom.ExpectedUnitDiff) / 2;
                break;
            case ActionType.ATTACK_NODE_WITH_ALL:
            case ActionType.ATTACK_CON_WITH_ALL:
                nodeTo.ExpectedUnitDiff -= nodeFrom.Units + nodeFrom.ExpectedUnitDiff;
                action.tempDaniel += nodeFrom.Units + nodeFrom.ExpectedUnitDiff;
                nodeFrom.ExpectedUnitDiff -= nodeFrom.Units + nodeFrom.ExpectedUnitDiff;
                break;
        }
        
        // Added after tempDaniel is set, so the stored copy equals the captured variable that the
        // remove button later passes to actions.Remove.
        actions.Add(action);
    }

    public Action PushNewAction(int nodeFromId, int nodeToId, bool onConnection = false, int? player = null, bool? altAction = null)
    {
        // player defaults to currentPlayer, and altAction to whether altActionKey is held at the
        // moment of the call.
        var _player = player ?? currentPlayer; 
        var _altAction = altAction ?? Input.GetKey(altActionKey);
        var intendedAction = CalcActionBetweenNodes(_player, nodeFromId, nodeToId, _altAction, onConnection);
        var action = new Action
        {
            intendedAction = intendedAction,
            nodeFromId = nodeFromId,
            nodeToId = nodeToId,
            player = _player,
            altAction = _altAction,
            onConnection = onConnection
        };

        // Example: energy 3 with two 1-cost actions queued; another move totals 3 and is queued,
        // while an explode would total 4 and is not.
        var totalEnergyCost = 0;
        actions.ForEach((Action a) => { totalEnergyCost += ActionTypeEnergyUsage[a.intendedAction]; });
        totalEnergyCost += ActionTypeEnergyUsage[action.intendedAction];

        // The new action's cost is included in the total, so an action is queued only while the
        // whole queue still fits the player's current energy. NONE is never queued, nor anything
        // for a player that doesn't exist, but the unqueued action is still returned.
        if(intendedAction != ActionType.NONE && (players.Find((Player p) => { return p.id == _player; } ))?.energy >= totalEnergyCost)
        {
            PushAction(action);
        }

        return action;
    }

    /// <summary>
    /// Applies one queued action to the board. It first recomputes the action for its stored player
    /// and flags; if earlier actions have changed ownership or a connection's state so that a
    /// different action results, it logs a message and skips this one.
    /// </summary>
    public void ExecuteAction(Action action)
    {

        var nodeTo = GetNodes().Find((Node n) => { return n.id == action.nodeToId; } );
        var nodeFrom = GetNodes().Find((Node n) => { return n.id == action.nodeFromId; } );
        var connection = GetConnections().Find((Connection c) => { return (c.nodeA == nodeTo && c.nodeB == nodeFrom) || (c.nodeA == nodeFrom && c.nodeB == nodeTo); } );
        var player = players.Find((Player p) => { return p.id == action.player; } );

        if(player == null)
        {
            Debug.LogWarning("Player " + action.player + " not found!");
            return;
        }
        
        if(CalcActionBetweenNodes(action.player, action.nodeFromId, action.nodeToId, action.altAction, action.onConnection) != action.intendedAction)
        {
            Debug.LogWarning("Intended action not possible (TODO: execute counter action) PS : BONUS");
            return;
        }
        
        // Each action is checked on its own against the player's energy; of the cases below, only
        // EXPLODE_CON subtracts energy.
        if(player.energy < ActionTypeEnergyUsage[action.intendedAction])
        {
            Debug.Log("Insuficcient Energy! (needs " + ActionTypeEnergyUsage[action.intendedAction] + " has " + player.energy + ")");
            return;
        }

        switch (action.intendedAction)
        {
            case ActionType.MOVE_HALF_UNITS:
            case ActionType.MOVE_ALL_UNITS:
                Debug.Log("Moving units from " + nodeFrom.id + " to " + nodeTo.id);
                if(action.intendedAction == ActionType.MOVE_ALL_UNITS)
                {
                    nodeTo.Units += nodeFrom.Units;
                    nodeFrom.Units = 0;
                }
                else if(action.intendedAction == ActionType.MOVE_HALF_UNITS)
                {
                    // nodeFrom.Units / 2 is integer division before CeilToInt, so the moved count
                    // is rounded down: 7 units move 3 and leave 4.
                    var unitsToMove = Mathf.CeilToInt(nodeFrom.Units / 2);
                    
                    nodeTo.Units += unitsToMove;
                    nodeFrom.Units -= unitsToMove;
                }
                
                // An emptied source loses its owner, and a target that holds units goes to
                // currentPlayer rather than to action.player.
                if(nodeFrom.Units <= 0) { nodeFrom.Owner = -1; }
                if(nodeTo.Units > 0 )   { nodeTo.Owner = currentPlayer; }
                break;
            case ActionType.ATTACK_NODE_WITH_HALF:
                Debug.Log("Attacking hostile units with half from " + nodeFrom.id + " to " + nodeTo.id);
                
                // Example: source 10 against target 3: 5 units attack, the source keeps 5, and the
                // target reaches -2, becoming 2 units owned by currentPlayer. Against a target of
                // 8, the target keeps 3 and nothing changes hands.
                var attackingUnits = nodeFrom.Units / 2;
                
                nodeTo.Units -= attackingUnits;
                nodeFrom.Units -= attackingUnits;
                
                if(nodeTo.Units < 0) {
                    nodeTo.Owner = currentPlayer;
                    nodeTo.Units = System.Math.Abs(nodeTo.Units);
                }
                else if(nodeFrom.Units == 0)
                {
                    // A source emptied by the attack becomes unowned only when the target wasn't
                    // taken.
                    nodeFrom.Owner = -1;
                    nodeFrom.Units = 0;
                }
                break;
            case ActionType.ATTACK_NODE_WITH_ALL:
                Debug.Log("Attacking hostile units with all from " + nodeFrom.id + " to " + nodeTo.id);
                // Example: source 10 against target 3 leaves the source at 0 and gives the target
                // 7 units under currentPlayer. The source keeps its owner because the target was
                // taken.
                attackingUnits = nodeFrom.Units;
                
                nodeTo.Units -= attackingUnits;
                nodeFrom.Units -= attackingUnits;
                
                if(nodeTo.Units < 0) {
                    nodeTo.Owner = nodeTo.Units == 0 ? -1 : currentPlayer;
                    nodeTo.Units = System.Math.Abs(nodeTo.Units);
                }
                else if(nodeFrom.Units == 0)
                {
                    nodeFrom.Owner = -1;
                    nodeFrom.Units = 0;
                }
                break;
            case ActionType.ATTACK_CON_WITH_HALF:
                Debug.Log("Attacking hostile construction with half from " + nodeFrom.id + " to " + nodeTo.id);
                
                // Breaking a pending connection needs the target's units to fall to zero or below.
                // The link then reverts to EMPTY, and the target ends unowned at 0 or taken by
                // currentPlayer with the surplus. Example: source 10 attacking with half against
                // target 5 brings the target to 0, leaves it unowned, and drops the construction.
                attackingUnits = nodeFrom.Units / 2;
                
                nodeTo.Units -= attackingUnits;
                // Source units are clamped at 0, and unlike in node attacks the source never loses
                // its owner here.
                nodeFrom.Units = System.Math.Max(0, nodeFrom.Units - attackingUnits);

                if(nodeTo.Units <= 0) {
                    nodeTo.Owner = nodeTo.Units == 0 ? -1 : currentPlayer;
                    nodeTo.Units = System.Math.Abs(nodeTo.Units);
                    connection.state = Connection.BuildState.EMPTY;
                    connection.DelConnect();
                }
                break;
            case ActionType.ATTACK_CON_WITH_ALL:
                Debug.Log("Attacking hostile construction with all from " + nodeFrom.id + " to " + nodeTo.id);
                
                attackingUnits = nodeFrom.Units;
                    
                nodeTo.Units -= attackingUnits;
                nodeFrom.Units = System.Math.Max(0, nodeFrom.Units - attackingUnits);

                if(nodeTo.Units <= 0) {
                    nodeTo.Owner = nodeTo.Units == 0 ? -1 : currentPlayer;
                    nodeTo.Units = System.Math.Abs(nodeTo.Units);
                    connection.state = Connection.BuildState.EMPTY;
                    connection.DelConnect();
                }
                break;
            case ActionType.CONSTRUCT_CON:
                Debug.Log("Starting construction from " + nodeFrom.id + " to " + nodeTo.id);
                // constructingPlayerId lets UpdateConstructions finish the link at the start of
                // this player's next turn.
                connection.state = Connection.BuildState.CONSTRUCTING;
                connection.SetConnect();
                connection.constructingPlayerId = action.player;
                break;
            case ActionType.DESTRUCT_CON:
                Debug.Log("Starten deconstruction from " + nodeFrom.id + " to " + nodeTo.id);
                // Completed the same way as construction: the link becomes EMPTY when this
                // player's next turn starts.
                connection.state = Connection.BuildState.DECONSTRUCTING;
                connection.DelConnect();
                connection.constructingPlayerId = action.player;
                break;
            case ActionType.EXPLODE_CON:
                // Checked again here because this case actually deducts its 2 energy; the
                // connection is removed at once, with no pending state.
                if(player.energy < 2)
                {
                    Debug.Log("Not enough energy");
                    return;
                }
                player.energy -= 2;
                Debug.Log("Exploding connection from " + nodeFrom.id + " to " + nodeTo.id);
                connection.state = Connection.BuildState.EMPTY;
                connection.DelConnect();
                break;
            default:
                break;
        }
    }
}

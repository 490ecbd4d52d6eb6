/*
 * Checks the manager's rule methods by calling them straight on the example scene, with no frames
 * run after the load. Scene.Load clears the static input and the manager's Instance left by an
 * earlier test, then loads as Program does; its Node and Connection extensions, also used by the
 * play tests, find pieces by id. Values are set directly, so each assertion follows from the
 * scene's starting numbers and the lines just before it.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using static GameManager;

// The engine's state is static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Scene
{
    // The example's scene, loaded as the program loads it, with nothing from the scene before.
    public static GameManager Load()
    {
        Clear();
        return Program.LoadScene();
    }

    public static void Clear()
    {
        typeof(GameManager).GetProperty("Instance").SetValue(null, null);
        Input.leftButtonHeld = false;
        Input.keysHeld.Clear();
        // Nodes lie between 100 and 300 on both axes, so this cursor starts far from every node
        // and connection.
        Input.mousePosition = new Vector3(-1000, -1000, 0);
    }

    public static Node Node(this GameManager manager, int id) => manager.GetNodes().Single(n => n.id == id);

    /// <summary>
    /// Pairs are matched as the scene lists them, so 0-1 is found as (0, 1) but not as (1, 0);
    /// Single throws if none match.
    /// </summary>
    public static Connection Connection(this GameManager manager, int a, int b) =>
        manager.GetConnections().Single(c => c.nodeA.id == a && c.nodeB.id == b);
}

public class GameManagerTests
{
    [Fact]
    public void LoadingTheSceneLinksTheNodesOfEachConnection()
    {
        var manager = Scene.Load();

        // Node 0's expected links include 2 and 3 though 0-2 is not allowed and 0-3 is EMPTY, so
        // the test requires loading to link the nodes of every connection whatever its state.
        Assert.True(manager.Node(1).linkedNodes.SetEquals(new[] { manager.Node(0), manager.Node(2) }));
        Assert.True(manager.Node(0).linkedNodes.SetEquals(new[] { manager.Node(1), manager.Node(2), manager.Node(3) }));
    }

    [Fact]
    public void CalcActionBetweenNodesFollowsOwnershipStateAndKeys()
    {
        var manager = Scene.Load();

        // Arguments are player, from and to, then two flags acting as alt and on-connection;
        // player 0 moves over built 0-1, builds over EMPTY 0-3 and attacks player 1's construction
        // on 1-2, while player 1 may move 2>3 onto unowned node 3.
        Assert.Equal(ActionType.MOVE_ALL_UNITS, manager.CalcActionBetweenNodes(0, 0, 1));
        Assert.Equal(ActionType.MOVE_HALF_UNITS, manager.CalcActionBetweenNodes(0, 0, 1, true));
        Assert.Equal(ActionType.CONSTRUCT_CON, manager.CalcActionBetweenNodes(0, 0, 3));
        Assert.Equal(ActionType.ATTACK_CON_WITH_ALL, manager.CalcActionBetweenNodes(0, 1, 2));
        Assert.Equal(ActionType.ATTACK_CON_WITH_HALF, manager.CalcActionBetweenNodes(0, 1, 2, true));
        Assert.Equal(ActionType.MOVE_ALL_UNITS, manager.CalcActionBetweenNodes(1, 2, 3));
        Assert.Equal(ActionType.NONE, manager.CalcActionBetweenNodes(0, 2, 1));
        Assert.Equal(ActionType.NONE, manager.CalcActionBetweenNodes(0, 0, 2));
        Assert.Equal(ActionType.NONE, manager.CalcActionBetweenNodes(0, 1, 3));

        // On a connection itself, built 0-1 gives destruct or, with alt, explode; EMPTY 0-3 gives
        // construct even from unowned node 3; a construction gives nothing.
        Assert.Equal(ActionType.DESTRUCT_CON, manager.CalcActionBetweenNodes(0, 0, 1, false, true));
        Assert.Equal(ActionType.EXPLODE_CON, manager.CalcActionBetweenNodes(0, 0, 1, true, true));
        Assert.Equal(ActionType.CONSTRUCT_CON, manager.CalcActionBetweenNodes(0, 3, 0, false, true));
        Assert.Equal(ActionType.NONE, manager.CalcActionBetweenNodes(0, 1, 2, false, true));

        // Once 1-2 is built, the same drag attacks node 2 instead of the connection.
        manager.Connection(1, 2).state = Connection.BuildState.BUILT;
        Assert.Equal(ActionType.ATTACK_NODE_WITH_ALL, manager.CalcActionBetweenNodes(0, 1, 2));
        Assert.Equal(ActionType.ATTACK_NODE_WITH_HALF, manager.CalcActionBetweenNodes(0, 1, 2, true));
        manager.Connection(0, 1).state = Connection.BuildState.DECONSTRUCTING;
        Assert.Equal(ActionType.NONE, manager.CalcActionBetweenNodes(0, 0, 1));
    }

    [Fact]
    public void ExecuteActionCarriesOutEachRule()
    {
        var manager = Scene.Load();
        manager.currentPlayer = 0;
        manager.players[0].energy = 4;
        var (node0, node1, node2) = (manager.Node(0), manager.Node(1), manager.Node(2));
        void Execute(ActionType type, int from, int to, bool alt = false, bool onConnection = false) =>
            manager.ExecuteAction(new Action { intendedAction = type, nodeFromId = from, nodeToId = to, player = 0, altAction = alt, onConnection = onConnection });

        node0.Units = 7;
        // Half of 7 moves 3, leaving 4 and taking node 1 from 4 to 7.
        Execute(ActionType.MOVE_HALF_UNITS, 0, 1, true);
        Assert.Equal((4, 7), (node0.Units, node1.Units));

        node1.Units = 10;
        // Node 1's 10 against node 2's 6 leaves 4, which takes node 2 for player 0 and clears the
        // construction.
        Execute(ActionType.ATTACK_CON_WITH_ALL, 1, 2);
        Assert.Equal((0, 0, 4), (node1.Units, node2.Owner, node2.Units));
        Assert.Equal(Connection.BuildState.EMPTY, manager.Connection(1, 2).state);

        (node1.Units, node2.Owner, manager.Connection(1, 2).state) = (8, 1, Connection.BuildState.BUILT);
        // Half of 8 is 4, which only ties node 2's 4, leaving it at 0 but still player 1's; the
        // remaining 4 then take it with 4 left.
        Execute(ActionType.ATTACK_NODE_WITH_HALF, 1, 2, true);
        Assert.Equal((4, 1, 0), (node1.Units, node2.Owner, node2.Units));
        Execute(ActionType.ATTACK_NODE_WITH_ALL, 1, 2);
        Assert.Equal((0, 0, 4), (node1.Units, node2.Owner, node2.Units));

        Execute(ActionType.CONSTRUCT_CON, 0, 3);
        Assert.Equal((Connection.BuildState.CONSTRUCTING, 0), (manager.Connection(0, 3).state, manager.Connection(0, 3).constructingPlayerId));

        // Destruct only marks the connection, but unlinks the nodes at once.
        Execute(ActionType.DESTRUCT_CON, 0, 1, false, true);
        Assert.Equal(Connection.BuildState.DECONSTRUCTING, manager.Connection(0, 1).state);
        Assert.DoesNotContain(node1, node0.linkedNodes);

        manager.Connection(0, 1).state = Connection.BuildState.BUILT;
        // Explode clears the connection within the action and costs 2 of the 4 energy.
        Execute(ActionType.EXPLODE_CON, 0, 1, true, true);
        Assert.Equal((Connection.BuildState.EMPTY, 2), (manager.Connection(0, 1).state, manager.players[0].energy));

        // The link is gone, so the queued move is skipped.
        Execute(ActionType.MOVE_ALL_UNITS, 0, 1);
        Assert.Equal((4, 0), (node0.Units, node1.Units));
    }

    [Fact]
    public void UpdateConstructionsFinishesOnlyTheCurrentPlayersWork()
    {
        var manager = Scene.Load();
        var (building, tearing) = (manager.Connection(1, 2), manager.Connection(0, 1));
        (tearing.state, tearing.constructingPlayerId) = (Connection.BuildState.DECONSTRUCTING, 0);

        // Only work whose constructingPlayerId is the current player finishes: player 0's teardown
        // ends, player 1's build waits for player 1's turn.
        manager.currentPlayer = 0;
        manager.UpdateConstructions();
        Assert.Equal((Connection.BuildState.EMPTY, Connection.BuildState.CONSTRUCTING), (tearing.state, building.state));

        manager.currentPlayer = 1;
        manager.UpdateConstructions();
        Assert.Equal((Connection.BuildState.BUILT, -1), (building.state, building.constructingPlayerId));
    }
}

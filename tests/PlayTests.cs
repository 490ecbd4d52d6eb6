/*
 * Drives the example scene through EngineLoop frames, changing only the cursor, left button and
 * held keys as a player would, then reads the HUD, labels and queue the manager writes. MoveTo and
 * Press each run one 1/60 s frame after changing input, so a press or release is seen in exactly
 * that frame, and Drag chains four of them. StartGame's single frame begins player 0's turn, and
 * the last test runs Program.Main on scripted console lines.
 */
using System;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;

// Each job played through the engine's frames, with the mouse and keys set as a player sets them.
public class PlayTests
{
    static void Frame(float seconds = 1f / 60) => EngineLoop.Frame(seconds);

    // The first frame hands the first turn to player 0, with 4 energy.
    static GameManager StartGame()
    {
        var manager = Scene.Load();
        Frame();
        return manager;
    }

    // Onto a node, or onto the middle of the connection between two.
    static void MoveTo(GameManager manager, int a, int b)
    {
        // With a equal to b this is node a's position; otherwise the connection's midpoint.
        Input.mousePosition = Vector3.Lerp(manager.Node(a).transform.position, manager.Node(b).transform.position, 0.5f);
        Frame();
    }

    static void Press(bool held)
    {
        Input.leftButtonHeld = held;
        Frame();
    }

    static void Drag(GameManager manager, int from, int to)
    {
        MoveTo(manager, from, from);
        Press(true);
        MoveTo(manager, to, to);
        Press(false);
    }

    static string Label(GameManager manager, int id) => manager.Node(id).GetComponentInChildren<TMP_Text>().text;

    static string[] Queue(GameManager manager) =>
        Enumerable.Range(0, manager.actionListParent.childCount).Select(i => manager.actionListParent.GetChild(i).GetComponentInChildren<TMP_Text>().text).ToArray();

    /// <summary>
    /// The frame after the click lets the labels and queue show the change.
    /// </summary>
    static void ClickRemove(GameManager manager, int index)
    {
        manager.actionListParent.GetChild(index).GetComponentInChildren<UnityEngine.UI.Button>().onClick.Invoke();
        Frame();
    }

    [Fact]
    public void DraggingFromAnOwnedNodePreviewsAndQueuesTheMove()
    {
        var manager = StartGame();
        MoveTo(manager, 0, 0);
        Press(true);
        MoveTo(manager, 1, 1);

        Assert.True(manager.hoverObject.activeSelf);
        // While the button is still held over node 1, the hover shows the move's Title,
        // Description and Cost in child order.
        Assert.Equal(new[] { "Move troops", "Read that title again... \n(1 Turn)", "□" }, manager.hoverObject.GetComponentsInChildren<TMP_Text>().Select(t => t.text));

        Press(false);
        Frame();
        Assert.Equal(new[] { "Move troops (0>1)" }, Queue(manager));
        // The extra frame lets the labels show the queued move: node 0 has 15 by then, so 15 − 15
        // = 0 remains and node 1 expects 4 + 15 = 19.
        Assert.Equal(("15 (0)", "4 (19)"), (Label(manager, 0), Label(manager, 1)));

        // Before the first turn no player is current, so a drag from the unowned node queues nothing.
        manager = Scene.Load();
        manager.currentPlayer = -1;
        Drag(manager, 3, 0);
        Assert.Empty(manager.actions);
    }

    [Fact]
    public void ClickingAConnectionQueuesDestructAndWithAltExplode()
    {
        var manager = StartGame();
        MoveTo(manager, 0, 1);
        Press(true);
        Press(false);
        // Shift held makes the second click the alt action, so the first click queues Destruct and
        // the second Explode.
        Input.keysHeld.Add(KeyCode.LeftShift);
        Press(true);
        Press(false);

        Assert.Equal(new[] { "Destruct (0>1)", "Explode (immediately) (0>1)" }, Queue(manager));
    }

    [Fact]
    public void TheRemoveButtonTakesTheActionOffAndUndoesItsPrediction()
    {
        var manager = StartGame();
        Drag(manager, 0, 1);
        Drag(manager, 1, 2);

        // Removing item 1, the drag from 1 to 2, drops only its prediction: node 1 is back at +15
        // and node 2 at 0.
        ClickRemove(manager, 1);
        Assert.Equal(new[] { "Move troops (0>1)" }, Queue(manager));
        Assert.Equal((-15, 15, 0), (manager.Node(0).ExpectedUnitDiff, manager.Node(1).ExpectedUnitDiff, manager.Node(2).ExpectedUnitDiff));

        ClickRemove(manager, 0);
        Assert.Empty(manager.actions);
        Assert.Empty(Queue(manager));
        Assert.Equal((0, 0), (manager.Node(0).ExpectedUnitDiff, manager.Node(1).ExpectedUnitDiff));
    }

    [Fact]
    public void TheFinishButtonRunsTheQueueInOrderAndHandsOnTheTurn()
    {
        var manager = StartGame();
        Drag(manager, 0, 1);
        Drag(manager, 1, 2);

        // Finishing runs both queued actions: 4 + 15 gives node 1 19, 19 − 6 leaves 13 on node 2
        // as player 0's, and the emptied node 0 becomes unowned (-1).
        manager.finishTurnBtn.onClick.Invoke();
        Frame();
        Assert.Empty(Queue(manager));
        // The move comes first, so the attack breaks the construction with all 19 units.
        Assert.Equal((-1, 0, 0, 13), (manager.Node(0).Owner, manager.Node(1).Units, manager.Node(2).Owner, manager.Node(2).Units));
        Assert.Equal(Connection.BuildState.EMPTY, manager.Connection(1, 2).state);
        Assert.Equal((1, 3), (manager.currentPlayer, manager.players[1].energy));

        // Player 1's finish hands the turn back: player 0 has 4 energy again, and node 2 has grown
        // from 13 to 18.
        manager.finishTurnBtn.onClick.Invoke();
        Frame();
        Assert.Equal((0, 4, 18), (manager.currentPlayer, manager.players[0].energy, manager.Node(2).Units));
    }

    [Fact]
    public void TheRoundTimerShowsOnTheHudAndEndsTheTurn()
    {
        var manager = StartGame();
        Drag(manager, 0, 1);
        Frame();
        Assert.Equal(("[ Player 0 ]", "[1:29]", "□□□-"), (manager.currentPlayerText.text, manager.timerText.text, manager.energyText.text));

        // One 90-second frame ends the turn; the next frame shows player 1, and node 1's 19 shows
        // the queued move ran.
        Frame(90);
        Frame();
        Assert.Equal(("[ Player 1 ]", 19), (manager.currentPlayerText.text, manager.Node(1).Units));
    }

    [Fact]
    public void ActionsAndTurnsMustFitThePlayersEnergy()
    {
        var manager = StartGame();
        Input.keysHeld.Add(KeyCode.LeftShift);
        MoveTo(manager, 0, 1);
        // Three shift clicks on 0-1 each ask for an explode, which costs 2 as the manager tests
        // show, so with 4 energy only two are queued.
        for(var i = 0; i < 3; i++)
        {
            Press(true);
            Press(false);
        }
        Assert.Equal(2, Queue(manager).Length);

        // With 3 energy the queued cost of 4 can't be paid, so finishing keeps both the turn and
        // the queue.
        manager.players[0].energy = 3;
        manager.finishTurnBtn.onClick.Invoke();
        Frame();
        Assert.Equal((0, 2), (manager.currentPlayer, manager.actions.Count));
    }

    [Fact]
    public void TheExampleTurnsTypedCommandsIntoInput()
    {
        Scene.Clear();
        var output = new StringWriter();
        var console = Console.Out;
        // After remove 0, fly is unknown; then input ends and Main returns.
        Console.SetIn(new StringReader("at 0\ndown\nat 1\nup\nremove 0\nfly\n"));
        Console.SetOut(output);
        try
        {
            Program.Main();
        }
        finally
        {
            Console.SetOut(console);
        }

        // screens[0] is the help text; then one screen for the first frame and one per command: at
        // 0 is [2], down [3], at 1 [4] with the hover, up [5] with the queued move, remove 0 [6];
        // fly prints help without a screen, so it lands at the end of [6].
        var screens = output.ToString().Split("---- ");
        Assert.Contains("hover: Move troops", screens[4]);
        Assert.Contains("queued 0: Move troops (0>1)", screens[5]);
        Assert.DoesNotContain("queued", screens[6]);
        Assert.Contains("Commands:", screens[6]);
    }
}

/*
 * Wraps one loaded workshop scene for the tests. It points saved prefs at a folder beside the test
 * binaries, seeds Unity's random, and captures console output, where sounds appear as ♪ lines.
 * Mouse, key and wait commands go through Commands. At, Grab and Drag read positions from the text
 * screen dump and the drawn graphics, then turn them into move, down and up commands. Book swaps
 * Resources.Folder for a temporary copy while it loads.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The game as the start runs it: the example's scene, driven by the start's commands.</summary>
public sealed class Game : IDisposable
{
    private readonly TextWriter _console = Console.Out;
    private readonly StringWriter _output = new StringWriter();
    public WorkshopScene Scene { get; }

    public Game(WorkshopOrdersSO book = null, int seed = 7)
    {
        // The variable is set before PlayerPrefs.Reload so that the reload reads the tests' own
        // prefs folder; the quick-menu test relies on this across two Game instances.
        Environment.SetEnvironmentVariable("WORKSHOP_PREFS_DIR", Prefs);
        PlayerPrefs.Reload();
        // The default seed of 7 keeps random draws the same from run to run.
        UnityEngine.Random.InitState(seed);
        Console.SetOut(_output);
        Scene = WorkshopScene.Load(book ?? Resources.Load<WorkshopOrdersSO>("WorkshopOrders"));
    }

    public static readonly string Prefs = Path.Combine(AppContext.BaseDirectory, "prefs");

    /// <summary>An order book read from this JSON beside the shipped modifiers and catalog, or the catalog given.</summary>
    public static WorkshopOrdersSO Book(string json, string parts = null)
    {
        // A new temp folder gets copies of every shipped resource, so the JSON can name shipped
        // assets while Book.json and an optional parts catalog override them.
        string folder = Directory.CreateTempSubdirectory("workshop-book").FullName;
        foreach (string file in Directory.GetFiles(Resources.Folder))
            File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
        File.WriteAllText(Path.Combine(folder, "Book.json"), json);
        if (parts != null) File.WriteAllText(Path.Combine(folder, "WorkshopParts.json"), parts);
        string shipped = Resources.Folder;
        // The finally block restores the shipped folder and deletes the copy, even if loading
        // throws.
        Resources.Folder = folder;
        try { return Resources.Load<WorkshopOrdersSO>("Book"); }
        finally
        {
            Resources.Folder = shipped;
            Directory.Delete(folder, true);
        }
    }

    /// <summary>The shipped order book's JSON with its orders changed.</summary>
    public static string ShippedBook(Action<JsonArray> change)
    {
        JsonNode book = JsonNode.Parse(File.ReadAllText(Path.Combine(Resources.Folder, "WorkshopOrders.json")));
        // The change edits the _orders array in place inside the parsed tree, and the whole tree
        // is then serialised.
        change(book["_orders"].AsArray());
        return book.ToJsonString();
    }

    public string Output => _output.ToString();
    public string Screen => Commands.Screen();
    public WorkshopRound Round => (WorkshopRound)Field(Scene.Workshop, "_round");

    /// <summary>
    /// Reads a non-public instance field by reflection; for an unknown name GetField returns null
    /// and the GetValue call then throws.
    /// </summary>
    public static object Field(object target, string name) =>
        target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);

    public void Do(params string[] lines)
    {
        foreach (string line in lines) Commands.Execute(line);
    }

    public void Click(string name, string button = "left") => Do($"move {name}", $"down {button}", $"up {button}");
    public void Click(Vector2 at, string button = "left") => Do(Move(at), $"down {button}", $"up {button}");

    /// <summary>
    /// Invariant formatting keeps a dot as the decimal separator whatever the machine's culture.
    /// </summary>
    public static string Move(Vector2 at) => FormattableString.Invariant($"move {at.x} {at.y}");

    /// <summary>The centre of the topmost visible object showing this sprite, or of that name.</summary>
    public Vector2 At(string spriteOrName)
    {
        // The last matching line counts as the topmost; a line matches on " sprite name " or by
        // starting with the name and a bracket.
        var line = Screen.Split('\n').LastOrDefault(l => l.Contains($" sprite {spriteOrName} ") || l.StartsWith(spriteOrName + " ["));
        Assert.True(line != null, "not on screen: " + spriteOrName);
        // The bracket holds two corners; for [960,540 1040,640] the centre is (1000, 590).
        var m = Regex.Match(line, @"\[(-?\d+),(-?\d+) (-?\d+),(-?\d+)\]");
        float Value(int group) => float.Parse(m.Groups[group].Value);
        return new Vector2((Value(1) + Value(3)) / 2f, (Value(2) + Value(4)) / 2f);
    }

    /// <summary>A point where the pointer takes this loose part and not another lying over it, else its centre.</summary>
    public Vector2 Grab(string sprite)
    {
        var image = UnityEngine.UI.CanvasUpdate.Drawn().OfType<UnityEngine.UI.Image>().Last(i => i.sprite && i.sprite.name == sprite);
        var corners = new Vector3[4];
        image.rectTransform.GetWorldCorners(corners);
        // Tries a 9 by 9 grid from 40% left and below to 40% right and above the centre, row by
        // row from the bottom-left; step 40 is the centre itself.
        for (int step = 0; step < 81; step++)
        {
            var point = Vector2.Lerp(corners[0], corners[2], 0.5f) + Vector2.Scale(
                new Vector2((step % 9 - 4) / 10f, (step / 9 - 4) / 10f), (Vector2)(corners[2] - corners[0]));
            var hit = UnityEngine.EventSystems.EventSystem.RaycastAll(point);
            // A hit counts when the raycast's top target is the image or one of its parents.
            for (Transform at = image.transform; at != null; at = at.parent)
                if (hit && at == hit.transform) return point;
        }
        // If no grid point reaches the part, the centre from the screen dump is used.
        return At(sprite);
    }

    public void Start()
    {
        Click("Начать");
        Assert.Equal(WorkshopRound.Phase.Preparing, Round.State);
    }

    public void SkipLesson()
    {
        // Clicks only when the skip button is listed, so it does nothing once the lesson has gone.
        if (Screen.Contains("Пропустить ")) Click("Пропустить");
    }

    /// <summary>Drags the part from where it lies onto the target, turning it first until it fits when fit is set.</summary>
    public void Drag(string part, string target, bool fit = false)
    {
        Vector2 to = At(target);
        // The left button stays down so the ghost can be turned over the target before it is
        // released.
        Do(Move(Grab(part)), "down left", Move(to));
        if (fit)
        {
            var ghost = (WorkshopIllustrationUI)Field(Scene.Workshop, "_ghost");
            // Holding the right button lowers the angle, so the turn still needed is the ghost
            // angle minus the slot's, wrapped into 0–360; a ghost at 40 over a slot at 10 needs
            // 30.
            float turn = (ghost.rectTransform.eulerAngles.z - Slot(target).eulerAngles.z + 360f) % 360f;
            // 120f * Time.FRAME is the turn made in one frame; the right button is held for one
            // frame fewer than the rounded count, never below zero.
            int frames = Mathf.Max(1, (int)Math.Round(turn / (120f * Time.FRAME)));
            // A turn of one degree or less skips the right button altogether.
            if (turn > 1f) Do("down right", FormattableString.Invariant($"wait {(frames - 1) * Time.FRAME}"), "up right");
        }
        Do("up left");
    }

    private Transform Slot(string name)
    {
        var cells = (WorkshopPlaceUI[])Field(Scene.Workshop, "_cells");
        // A name that matches no cell falls back to the canvas's rotation.
        return cells.FirstOrDefault(cell => cell.name == name)?.transform ?? Scene.Canvas.transform;
    }

    /// <summary>Takes the needle and makes the four holes of a seam between two slots.</summary>
    public void Sew(string first, string second)
    {
        // The needle button is clicked only when its line is on screen.
        if (Screen.Contains("\nИгла с нитью [")) Click("Игла с нитью");
        // Four clicks alternate first, second, first, second, matching the 1/4 to 4/4 steps in
        // TableTests.
        foreach (string slot in new[] { first, second, first, second }) Click(At(slot));
    }

    public void Dispose()
    {
        Scene.Unload();
        // Puts back the console writer saved at construction.
        Console.SetOut(_console);
    }
}

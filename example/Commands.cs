using System;
using System.Globalization;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

/// <summary>
/// The commands of the start: move X Y, move NAME, down/up left/right, scroll DY, key escape,
/// wait SECONDS and screen. Each input command runs one frame.
/// </summary>
public static class Commands
{
    private static Mouse Mouse => UnityEngine.InputSystem.Mouse.current ?? InputSystem.AddDevice<Mouse>();
    private static Keyboard Keyboard => UnityEngine.InputSystem.Keyboard.current ?? InputSystem.AddDevice<Keyboard>();

    public static void Execute(string line)
    {
        string[] words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        string argument = words.Length > 1 ? words[1].Trim() : "";
        switch (words[0])
        {
            case "move":
                string[] xy = argument.Split(' ');
                Mouse.position.Set(xy.Length == 2 && float.TryParse(xy[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                    && float.TryParse(xy[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y)
                    ? new Vector2(x, y)
                    : Centre(argument));
                break;
            case "down":
            case "up":
                (argument == "right" ? Mouse.rightButton : Mouse.leftButton).Set(words[0] == "down");
                break;
            case "scroll":
                Mouse.scroll.Set(new Vector2(0f, float.Parse(argument, CultureInfo.InvariantCulture)));
                break;
            case "key":
                if (argument != "escape") throw new ArgumentException("Нет такой клавиши: " + argument);
                Keyboard.escapeKey.Set(true);
                Keyboard.escapeKey.Set(false);
                break;
            case "wait":
                int frames = (int)Math.Round(float.Parse(argument, CultureInfo.InvariantCulture) / Time.FRAME);
                for (int frame = 1; frame < frames && !Application.IsQuitting; frame++)
                    LifeCycle.Step();
                break;
            case "screen":
                Console.Out.Write(Screen());
                return;
            default:
                throw new ArgumentException("Нет такой команды: " + line);
        }
        LifeCycle.Step();
    }

    /// <summary>The centre of the topmost visible object of that name, in screen pixels.</summary>
    public static Vector2 Centre(string name)
    {
        Graphic graphic = CanvasUpdate.Drawn().LastOrDefault(drawn => drawn.name == name)
            ?? throw new ArgumentException("Не видно: " + name);
        var corners = new Vector3[4];
        graphic.rectTransform.GetWorldCorners(corners);
        return ((Vector2)corners[0] + (Vector2)corners[2]) / 2f;
    }

    /// <summary>Every visible object in drawing order: name, screen rect, and its text or its sprite and colour as drawn.</summary>
    public static string Screen()
    {
        var screen = new StringBuilder();
        var corners = new Vector3[4];
        foreach (Graphic graphic in CanvasUpdate.Drawn())
        {
            graphic.rectTransform.GetWorldCorners(corners);
            float left = corners.Min(c => c.x), bottom = corners.Min(c => c.y);
            float right = corners.Max(c => c.x), top = corners.Max(c => c.y);
            screen.Append(FormattableString.Invariant($"{graphic.name} [{left:0},{bottom:0} {right:0},{top:0}]"));
            if (graphic is TMP_Text text)
                screen.Append(" «").Append(text.PlainText.Replace("\n", "⏎")).Append('»');
            else
            {
                if (graphic is Image { sprite: { } sprite } && sprite) screen.Append(" sprite ").Append(sprite.name);
                screen.Append(" color ").Append(graphic.DrawnColor);
            }
            screen.AppendLine();
        }
        return screen.ToString();
    }
}

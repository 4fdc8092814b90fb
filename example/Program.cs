using System;
using UnityEngine;

/// <summary>
/// The start: loads the order book, builds the workshop scene and plays it by the commands on
/// standard input, one a line, until the input ends or the game quits.
/// </summary>
public static class Program
{
    public static void Main()
    {
        Console.OutputEncoding = System.Text.Encoding.UTF8;
        WorkshopScene scene = WorkshopScene.Load(Resources.Load<WorkshopOrdersSO>("WorkshopOrders"));
        string line;
        while (!Application.IsQuitting && (line = Console.ReadLine()) != null)
        {
            try
            {
                Commands.Execute(line);
            }
            catch (Exception error) when (error is ArgumentException or FormatException)
            {
                Console.Error.WriteLine(error.Message);
            }
        }
        scene.Unload();
    }
}

using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using UnityEngine;

namespace PribeVio.Game
{
    /// <summary>
    /// Un seul PribeVio à la fois. Au démarrage on cherche les copies déjà ouvertes : s'il y en a une, on ramène sa fenêtre au premier plan et on s'arrête.
    /// Une copie qui n'a toujours pas de fenêtre après quelques secondes est restée bloquée au démarrage : on la ferme.
    /// </summary>
    public static class SingleInstance
    {
        private const double StuckSeconds = 8.0;
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr window);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr window, int command);

        private const int ShowRestore = 9;

        /// <summary>Avant tout, pour ne pas avoir à charger une deuxième fois.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Check()
        {
            // En essai (-essai), plusieurs copies peuvent tourner ensemble.
            if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-essai") >= 0)
            {
                return;
            }
            try
            {
                // Any failure here, such as denied access to another process, is logged in the
                // catch, and this copy keeps starting.
                Process mine = Process.GetCurrentProcess();
                foreach (Process other in Process.GetProcessesByName(mine.ProcessName))
                {
                    if (other.Id == mine.Id)
                    {
                        continue;
                    }
                    // Process data is cached when the snapshot is taken. Refreshing it makes the
                    // window handle current.
                    other.Refresh();
                    if (other.MainWindowHandle != IntPtr.Zero)
                    {
                        // Une copie est là : on ramène sa fenêtre au premier plan et on s'arrête.
                        ShowWindow(other.MainWindowHandle, ShowRestore);
                        SetForegroundWindow(other.MainWindowHandle);
                        UnityEngine.Debug.Log("PribeVio est déjà ouvert : on revient à sa fenêtre.");
                        // Only the first copy with a window is considered. This copy quits before
                        // loading anything else.
                        Application.Quit();
                        return;
                    }
                    // Une copie sans fenêtre visible depuis trop longtemps a planté au démarrage : on la referme.
                    if ((DateTime.Now - other.StartTime).TotalSeconds > StuckSeconds)
                    {
                        UnityEngine.Debug.Log("Une copie de PribeVio était bloquée au démarrage (processus "
                                              + other.Id + ") : on la ferme.");
                        // A Kill that throws falls to the catch, which stops checking any
                        // remaining copies.
                        other.Kill();
                    }
                }
            }
            catch (Exception problem)
            {
                UnityEngine.Debug.LogWarning("Vérification des autres copies du jeu impossible : " + problem.Message);
            }
        }
    }
}

// The host example: plays BepInEx and the game around the mod. It starts the chainloader on the
// mod's assembly, then reads one command a line from standard input, each standing for what the
// game or a player does, and prints what the mod did.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace MimicHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string dir = Directory.GetCurrentDirectory();
            bool repoLib = false;
            int masterPort = 0, clientPort = 0;
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--dir": dir = args[++i]; break;
                    case "--repolib": repoLib = true; break;
                    case "--master": masterPort = int.Parse(args[++i], CultureInfo.InvariantCulture); break;
                    case "--client": clientPort = int.Parse(args[++i], CultureInfo.InvariantCulture); break;
                    default: Console.Error.WriteLine($"unknown option {args[i]}"); return 2;
                }
            }

            GameWorld.StartGame(dir, repoLib, masterPort, clientPort);
            var observer = new MimicObserver();
            Engine.BeforeUpdate += observer.Poll;

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0 || words[0].StartsWith("#")) continue;
                Console.WriteLine($"> {line.Trim()}");
                if (words[0] == "quit") break;
                // Malformed numbers, missing arguments, unreadable files and bad WAV headers print
                // an error and the loop goes on. Any other exception ends the host.
                try
                {
                    Run(words, observer);
                }
                catch (Exception ex) when (ex is FormatException || ex is IndexOutOfRangeException || ex is IOException || ex is InvalidOperationException)
                {
                    Console.WriteLine($"error: {ex.Message}");
                }
            }
            GameWorld.StopGame();
            return 0;
        }

        private static float Number(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        /// <summary>In a room the other process plays the same room at the same time, so frames keep to the clock.</summary>
        private static void RunInRealTime(float seconds)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            for (float t = 0f; t < seconds - 1e-5f; t += Engine.FrameTime)
            {
                Engine.Step(Math.Min(Engine.FrameTime, seconds - t));
                // This is how many milliseconds the simulated time after this step leads the wall
                // clock. With a 0.02 s frame and 5 ms elapsed after the first step, the loop
                // sleeps 15 ms.
                int ahead = (int)((t + Engine.FrameTime) * 1000f - clock.ElapsedMilliseconds);
                if (ahead > 0) System.Threading.Thread.Sleep(ahead);
            }
        }

        private static void Run(string[] w, MimicObserver observer)
        {
            switch (w[0])
            {
                case "player":
                    GameWorld.AddPlayer(w[1]);
                    Console.WriteLine($"player {w[1]} joined");
                    break;
                case "level":
                    foreach (string l in GameWorld.BuildLevel()) Console.WriteLine(l);
                    break;
                case "spawn":
                    Console.WriteLine(GameWorld.SpawnMimic());
                    break;
                case "say":
                case "tts":
                    float[] samples = Wav.Read(w[2], out int rate);
                    GameWorld.Speak(w[1], samples, rate, w[0] == "tts");
                    Console.WriteLine($"{w[1]} {(w[0] == "tts" ? "tts" : "says")} {samples.Length / (float)rate:F2} s");
                    break;
                case "wait":
                    if (Photon.Pun.PhotonNetwork.InRoom) RunInRealTime(Number(w[1]));
                    else Engine.Run(Number(w[1]));
                    break;
                case "grab":
                    foreach (string l in GameWorld.Grab(w[1])) Console.WriteLine(l);
                    break;
                case "healthgrab":
                    foreach (string l in GameWorld.HealthGrab(w[1], Number(w[2]))) Console.WriteLine(l);
                    break;
                case "hurt":
                    GameWorld.HurtMimic((int)Number(w[1]));
                    break;
                case "stun":
                    GameWorld.StunMimic(Number(w[1]));
                    break;
                case "leave":
                    GameWorld.ForceLeave();
                    break;
                case "noise":
                    GameWorld.Noise(Number(w[1]), Number(w[2]));
                    break;
                case "move":
                    GameWorld.Move(w[1], Number(w[2]), Number(w[3]), Number(w[4]));
                    break;
                case "hit":
                    foreach (string l in GameWorld.Hit(w[1], Number(w[2]))) Console.WriteLine(l);
                    break;
                case "look":
                    GameWorld.LookAtMimic(Number(w[1]));
                    // The one number is both the argument to LookAtMimic and the seconds then
                    // waited.
                    goto case "wait";
                case "status":
                    foreach (string l in GameWorld.Status()) Console.WriteLine(l);
                    break;
                case "save":
                    float[] played = GameWorld.MimicPlayedAudio(out int playedRate);
                    Wav.Write(w[1], played, playedRate);
                    Console.WriteLine($"saved {played.Length / (float)playedRate:F2} s of the mimic's voice to {w[1]}");
                    break;
                default:
                    Console.WriteLine($"unknown command {w[0]}");
                    break;
            }
        }
    }
}

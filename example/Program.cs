// Plays the host's part: loads the plug-in as the mod loader does, builds a smelter whose ore queue
// is the command-line arguments, and runs one frame per typed line (see README.md).
using UnityEngine;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            SmelterViewer.Mod mod = new GameObject("BepInEx_Manager").AddComponent<SmelterViewer.Mod>();
            Scene scene = new Scene(args);
            string line;
            while ((line = System.Console.ReadLine()) != null)
                System.Console.WriteLine(scene.Frame(line.Trim()) + "\n");
            Object.Destroy(mod);
        }
    }
}

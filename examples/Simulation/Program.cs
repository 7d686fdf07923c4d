using System;
using System.Globalization;
using DalneLio.Core;

namespace DalneLio.Examples
{
    /// <summary>
    /// バランス確認: 用意済みデッキの総当たりを AI 同士で戦わせ、Simulation.Format の表を出す。
    /// 引数: [組み合わせごとの戦数 (既定 4)] [シード (既定 1)]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // int.Parse throws on text that is not a whole number, so a bad argument ends the run
            // before any game is played.
            int games = args.Length > 0 ? int.Parse(args[0], CultureInfo.InvariantCulture) : 4;
            int seed = args.Length > 1 ? int.Parse(args[1], CultureInfo.InvariantCulture) : 1;
            SimulationReport report = Simulation.RunRoundRobin(DeckPresets.All, games, Difficulty.Hard, Difficulty.Hard, seed);
            Console.Write(Simulation.Format(report));
            return 0;
        }
    }
}

/*
 * Runs many AI-versus-AI games through AutoBattle and turns the results into reports: a round
 * robin over decks, one deck against a field, per-card output, and formatted text. Each game's
 * seed comes from GameSeed with a running index, so the same seed and decks repeat a run exactly.
 * Helpers build test decks by swapping a card into a preset or auto-building from a full
 * collection, and CountCrests and Pct support the reports.
 */
namespace DalneLio.Core
{
    public static class Simulation
    {
        /// <summary>
        /// Wraps on overflow instead of throwing; consecutive indices give consecutive seeds, e.g.
        /// seed 2 and index 5 give 2000011.
        /// </summary>
        public static int GameSeed(int seed, int index)
        {
            return unchecked(seed * 1000003 + index);
        }

        public static SimulationReport RunRoundRobin(System.Collections.Generic.IReadOnlyList<DeckDefinition> decks, int gamesPerPair, Difficulty diff0, Difficulty diff1, int seed, GameRules rules = null)
        {
            if (decks == null)
            {
                throw new System.ArgumentNullException("decks");
            }

            // Fewer than one game per pair is raised to one.
            if (gamesPerPair < 1)
            {
                gamesPerPair = 1;
            }

            int n = decks.Count;
            var watch = System.Diagnostics.Stopwatch.StartNew();
            var report = new SimulationReport
            {
                Decks = decks,
                GamesPerPair = gamesPerPair,
                Difficulty0 = diff0,
                Difficulty1 = diff1,
                Rules = rules,
                DeckGames = new int[n],
                DeckWins = new int[n],
                PairWins = new int[n, n],
                PairGames = new int[n, n],
            };

            int gameIndex = 0;
            // Every ordered pair is played, mirrors included, so each deck meets each opponent
            // once as P0 and once as P1; 3 decks with 4 games per pair make 36 games.
            for (int a = 0; a < n; a++)
            {
                for (int b = 0; b < n; b++)
                {
                    for (int g = 0; g < gamesPerPair; g++)
                    {
                        // The starting player alternates 0, 1, 0, ... within each pair.
                        int first = g % 2;
                        // Events are collected only when Crests are in play; otherwise null lets
                        // AutoBattle make its own list.
                        var crestEvents = (rules != null && rules.HasCrests) ? new System.Collections.Generic.List<BattleEvent>() : null;
                        // gameIndex keeps rising across all pairs, so no two games share a seed
                        // index.
                        AutoBattleResult result = AutoBattle.Run(decks[a], decks[b], diff0, diff1, GameSeed(seed, gameIndex++), first, crestEvents, rules);
                        if (crestEvents != null)
                        {
                            CountCrests(report, crestEvents, result.Winner);
                        }

                        report.Total++;
                        report.MovesSum += result.Moves;
                        report.PassesSum += result.Passes;
                        switch (result.End)
                        {
                            case AutoBattleEnd.Knockout:
                                report.Knockouts++;
                                break;
                            case AutoBattleEnd.BoardEnd:
                                report.BoardEnds++;
                                break;
                            case AutoBattleEnd.CrestVictory:
                                report.CrestVictories++;
                                break;
                            default:
                                report.MoveLimits++;
                                break;
                        }

                        // PairGames includes draws, so PairWins/PairGames is deck a's win rate
                        // with draws counted as non-wins.
                        report.PairGames[a, b]++;
                        if (result.Winner < 0)
                        {
                            report.Draws++;
                            // Draws skip the win tallies below.
                            continue;
                        }

                        report.Decided++;
                        // Winner and first are both player indices, so this counts games won by
                        // whoever started.
                        if (result.Winner == first)
                        {
                            report.FirstWins++;
                        }

                        if (result.Winner == 0)
                        {
                            // PairWins credits only the P0 deck a; in a mirror it counts P0 wins.
                            report.PairWins[a, b]++;
                        }

                        // Mirror games stay out of the per-deck tallies; each other game adds a
                        // game to both decks and a win to the winner's deck, so 3 decks with 4
                        // games per pair give each deck 16 games.
                        if (a != b)
                        {
                            report.DeckGames[a]++;
                            report.DeckGames[b]++;
                            report.DeckWins[result.Winner == 0 ? a : b]++;
                        }
                    }
                }
            }

            watch.Stop();
            report.ElapsedMs = watch.ElapsedMilliseconds;
            return report;
        }

        public static ChallengeReport RunChallenge(DeckDefinition challenger, System.Collections.Generic.IReadOnlyList<DeckDefinition> opponents, int gamesPerOpponent, Difficulty difficulty, int seed)
        {
            // No rules are passed, so AutoBattle runs with its default rules.
            var report = new ChallengeReport { Challenger = challenger };
            int gameIndex = 0;
            foreach (DeckDefinition opponent in opponents)
            {
                for (int g = 0; g < gamesPerOpponent; g++)
                {
                    // Games 0 to 3 give challenger side and starter 0/0, 0/1, 1/0, 1/1, repeating
                    // every four games.
                    int first = (g / 2) % 2;           // chunks of 2 games, alternating sides
                    int starter = g % 2;
                    AutoBattleResult result = first == 0
                        ? AutoBattle.Run(challenger, opponent, difficulty, difficulty, GameSeed(seed, gameIndex++), starter)
                        : AutoBattle.Run(opponent, challenger, difficulty, difficulty, GameSeed(seed, gameIndex++), starter);
                    report.Games++;
                    report.MovesSum += result.Moves;
                    // A win is counted when the winner index equals the challenger's side.
                    if (result.Winner < 0)
                    {
                        report.Draws++;
                    }
                    else if (result.Winner == first)
                    {
                        report.Wins++;
                    }
                }
            }

            return report;
        }

        /// <summary>
        /// カードごとの出力。渡したデッキ同士で対戦を回し、
        /// 置かれた回数／与えたダメージ（設置・コンボ）／回復した量を集計する。
        /// </summary>
        public static System.Collections.Generic.Dictionary<string, CardOutput> RunCardOutput(System.Collections.Generic.IReadOnlyList<DeckDefinition> decks, int gamesPerPair, Difficulty difficulty, int seed)
        {
            var map = new System.Collections.Generic.Dictionary<string, CardOutput>();
            // Local lookup that creates a zeroed entry the first time an ID is seen.
            CardOutput Get(string id)
            {
                CardOutput item;
                if (!map.TryGetValue(id, out item))
                {
                    item = new CardOutput { CardId = id };
                    map[id] = item;
                }

                return item;
            }

            // One list serves every game; AutoBattle clears it at the start of each run.
            var events = new System.Collections.Generic.List<BattleEvent>();
            int gameIndex = 0;
            for (int a = 0; a < decks.Count; a++)
            {
                for (int b = 0; b < decks.Count; b++)
                {
                    for (int g = 0; g < gamesPerPair; g++)
                    {
                        // The result is ignored; only the events are tallied.
                        AutoBattle.Run(decks[a], decks[b], difficulty, difficulty, GameSeed(seed, gameIndex++), g % 2, events);
                        foreach (BattleEvent e in events)
                        {
                            if (string.IsNullOrEmpty(e.CardId))
                            {
                                continue;
                            }

                            switch (e.Type)
                            {
                                case BattleEventType.Placed:
                                    Get(e.CardId).Placements++;
                                    break;
                                case BattleEventType.Damage:
                                    // IsCombo splits damage into combo and placement totals.
                                    if (e.IsCombo)
                                    {
                                        Get(e.CardId).ComboDamage += e.Amount;
                                    }
                                    else
                                    {
                                        Get(e.CardId).PlaceDamage += e.Amount;
                                    }

                                    break;
                                case BattleEventType.Heal:
                                    Get(e.CardId).Heal += e.Amount;
                                    break;
                            }
                        }
                    }
                }
            }

            return map;
        }

        public static string Format(SimulationReport r)
        {
            // Sections follow: per-deck win rates, the P0-side pair matrix, first-player rate,
            // averages, end types, Crest stats when Crests are used, then warnings.
            System.Collections.Generic.IReadOnlyList<DeckDefinition> decks = r.Decks;
            int n = decks.Count;
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("===== DalneLio バランスシミュレーション =====");
            sb.AppendLine(System.String.Format("AI: P0={0} / P1={1}  組み合わせごと {2} 戦  合計 {3} 戦  ({4} ms)", r.Difficulty0, r.Difficulty1, r.GamesPerPair, r.Total, r.ElapsedMs));
            sb.AppendLine();

            sb.AppendLine("[デッキ別勝率]（ミラーマッチを除く）");
            for (int i = 0; i < n; i++)
            {
                sb.AppendLine(System.String.Format("  {0,-6} {1}  {2}  ({3}/{4})", decks[i].Id, decks[i].Name, Pct(r.DeckWins[i], r.DeckGames[i]), r.DeckWins[i], r.DeckGames[i]));
            }

            sb.AppendLine();
            sb.AppendLine("[組み合わせ別：行のデッキ（P0側）の勝率]");
            // Column width is at least 7 or the longest deck ID plus one; matrix cells are padded
            // to the larger of 8 and width + 1.
            int colWidth = 7;
            foreach (DeckDefinition d in decks)
            {
                colWidth = System.Math.Max(colWidth, d.Id.Length + 1);
            }

            var header = new System.Text.StringBuilder("  " + "".PadRight(colWidth));
            for (int i = 0; i < n; i++)
            {
                header.Append(decks[i].Id.PadLeft(System.Math.Max(8, colWidth + 1)));
            }

            sb.AppendLine(header.ToString());
            for (int a = 0; a < n; a++)
            {
                var line = new System.Text.StringBuilder("  " + decks[a].Id.PadRight(colWidth));
                for (int b = 0; b < n; b++)
                {
                    line.Append(Pct(r.PairWins[a, b], r.PairGames[a, b]).PadLeft(System.Math.Max(8, colWidth + 1)));
                }

                sb.AppendLine(line.ToString());
            }

            sb.AppendLine();
            sb.AppendLine(System.String.Format("[先攻勝率]   {0}  ({1}/{2}、引き分け {3})", Pct(r.FirstWins, r.Decided), r.FirstWins, r.Decided, r.Draws));
            sb.AppendLine(System.String.Format("[平均手数]   {0:F1} 手  (平均パス {1:F2} 回)", r.AverageMoves, r.AveragePasses));
            // The Crest victory share is shown only when the rules allow that win.
            sb.AppendLine("[終局の種類] HP0 決着 " + Pct(r.Knockouts, r.Total) + "  / 終局判定 " + Pct(r.BoardEnds, r.Total) + "  / 手数上限 " + Pct(r.MoveLimits, r.Total) + (r.Rules != null && r.Rules.CrestVictory ? "  / 紋章の制覇 " + Pct(r.CrestVictories, r.Total) : ""));
            // Values are per game; the steal share divides by at least 1, and the winner and loser
            // Crest counts are averaged over decided games.
            if (r.Rules != null && r.Rules.HasCrests && r.Total > 0)
            {
                sb.AppendLine(System.String.Format("[紋章の動き] 灯った {0:F1} 回/試合（うち奪った {1}）  一撃 {2:F0}/試合  ", (double)r.CrestLits / r.Total, Pct((int)r.CrestSteals, (int)System.Math.Max(1L, r.CrestLits)), (double)r.CrestStrikeDamage / r.Total)
                    + System.String.Format("終局の持ち数 勝者 {0:F2} / 敗者 {1:F2}  多く持つ側の勝率 {2}（{3} の試合で差あり）", (double)r.WinnerCrests / System.Math.Max(1, r.Decided), (double)r.LoserCrests / System.Math.Max(1, r.Decided), Pct(r.CrestLeaderWins, r.CrestLeaderGames), Pct(r.CrestLeaderGames, r.Total)));
            }

            if (r.Rules != null && r.Rules.HasCrests)
            {
                sb.AppendLine(System.String.Format("[ルール]     紋章 {0} つ（{1}）  加護 +{2}%/個  一撃 {3}", r.Rules.Crests.Count, System.String.Join("・", r.Rules.Crests), r.Rules.CrestPowerPercent, r.Rules.CrestStrikeDamage) + (r.Rules.CrestVictory ? "  制覇あり" : ""));
            }

            System.Collections.Generic.List<string> warnings = r.Warnings();
            sb.AppendLine();
            sb.AppendLine(warnings.Count == 0 ? "判定: すべて目安の範囲内" : "判定: " + System.String.Join(" / ", warnings));
            return sb.ToString();
        }

        /// <summary>
        /// <paramref name="card"/> を、同じ属性の基本デッキの一番弱いカードと差し替えたデッキ。
        /// </summary>
        public static DeckDefinition SwapDeckFor(CardDefinition card)
        {
            // Takes the first preset, other than the one with ID mixed, whose leader shares the
            // card's element; null when none exists.
            DeckDefinition baseDeck = null;
            foreach (DeckDefinition d in DeckPresets.All)
            {
                if (d.Id != "mixed" && d.Leader.Element == card.Element)
                {
                    baseDeck = d;
                    break;
                }
            }

            if (baseDeck == null)
            {
                return null;
            }

            // Null when the deck has no Attack card to swap, or when the card is itself the
            // weakest and the deck would not change.
            string target = SwapTarget(baseDeck);
            if (target == null || target == card.Id)
            {
                return null;
            }

            var cards = new System.Collections.Generic.List<string>(baseDeck.Cards.Count);
            foreach (string id in baseDeck.Cards)
            {
                // Every copy of the target ID is replaced.
                cards.Add(id == target ? card.Id : id);
            }

            // The new ID and name append the card, and the last argument records target → card.
            return new DeckDefinition(baseDeck.Id + "+" + card.Id, baseDeck.Name + "+" + card.ShortName, baseDeck.LeaderId, cards, target + " → " + card.Id);
        }

        /// <summary>基本デッキで一番力の弱いカード（リーダー以外）。置き換え候補の代表。</summary>
        public static string SwapTarget(DeckDefinition deck)
        {
            // The leader and non-Attack cards are skipped; strict < keeps the first of equal
            // strengths.
            string worst = null;
            double lowest = double.MaxValue;
            foreach (string id in deck.Cards)
            {
                if (id == deck.LeaderId)
                {
                    continue;
                }

                CardDefinition def = CardDatabase.Get(id);
                // Only Attack-role cards are compared. When none exist the result is null.
                if (def.Role != Role.Attack)
                {
                    continue;
                }

                double strength = DeckRules.Strength(def);
                if (strength < lowest)
                {
                    lowest = strength;
                    worst = id;
                }
            }

            return worst;
        }

        /// <summary>全カードを持つ状態で組んだ属性別デッキ。新カードのバランス確認に使う。</summary>
        public static System.Collections.Generic.List<DeckDefinition> FullCollectionDecks()
        {
            // A profile owning one of every card.
            var profile = new PlayerProfile();
            foreach (CardDefinition c in CardDatabase.All)
            {
                profile.AddOwned(c.Id);
            }

            var decks = new System.Collections.Generic.List<DeckDefinition>();
            // One deck per element, with IDs such as full_flame built from the lower-cased element
            // name.
            foreach (Element element in new[] { Element.Flame, Element.Aqua, Element.Gale })
            {
                MyDeck mine = DeckRules.AutoBuild(profile, element, null, "全所持・" + ElementRules.JapaneseName(element));
                decks.Add(DeckRules.ToDeckDefinition(mine, "full_" + element.ToString().ToLowerInvariant()));
            }

            return decks;
        }

        private static void CountCrests(SimulationReport r, System.Collections.Generic.List<BattleEvent> events, int winner)
        {
            // held maps each Crest cell to the actor of its latest CrestLit event, giving final
            // ownership; Crests never lit are absent.
            var held = new System.Collections.Generic.Dictionary<BoardPos, int>();
            foreach (BattleEvent e in events)
            {
                if (e.Type == BattleEventType.CrestLit)
                {
                    r.CrestLits++;
                    // A lit event whose Target is not NoOwner is counted as a steal.
                    if (e.Target != Piece.NoOwner)
                    {
                        r.CrestSteals++;
                    }

                    held[e.Pos] = e.Actor;
                }
                else if (e.Type == BattleEventType.CrestStrike)
                {
                    r.CrestStrikeDamage += e.Amount;
                }
            }

            // どちらが多く持ったかで「紋章を取るデッキ」が強いかを見る
            var count = new int[2];
            // Owners are player indices 0 or 1.
            foreach (int owner in held.Values)
            {
                count[owner]++;
            }

            // Lit and strike totals are kept for draws, but the winner and loser comparison needs
            // a winner.
            if (winner < 0)
            {
                return;
            }

            r.WinnerCrests += count[winner];
            r.LoserCrests += count[1 - winner];
            // Games where both sides held equally are left out of the leader rate.
            if (count[0] != count[1])
            {
                r.CrestLeaderGames++;
                if (count[winner] > count[1 - winner])
                {
                    r.CrestLeaderWins++;
                }
            }
        }

        public static string Pct(int a, int b)
        {
            // Returns - for a zero denominator, otherwise one decimal in the current culture, e.g.
            // 3 of 8 gives 37.5%.
            return b == 0 ? "-" : (100.0 * a / b).ToString("F1") + "%";
        }
    }
}

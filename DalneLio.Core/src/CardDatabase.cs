/*
 * Holds a fixed table of card definitions, built once by the static constructor, and lets a single
 * match temporarily replace lookups by id. The override is one object behind a volatile field.
 * SetMatchOverride builds a new map and swaps it in, readers copy the reference to a local once,
 * and ClearMatchOverride removes it. TryGet and Get check the override first and fall back to the
 * built-in table, while TryGetBuiltIn, All, Released and Permanent read only the built-in table.
 * CardDefinition is an immutable record of one card, and DeckDefinition pairs a leader id with a
 * list of strings and resolves its Leader through Get.
 */
using System;
using System.Collections.Generic;

namespace DalneLio.Core
{
    public static class CardDatabase
    {
        /// <summary>
        /// Null means there is no override. The key and its map are replaced together as one
        /// object, so a reader that copies this field once always sees a key and map that belong
        /// together.
        /// </summary>
        private static volatile MatchOverride matchOverride;

        /// <summary>
        /// Its map is filled completely before the object is published, and this class never
        /// changes it afterwards.
        /// </summary>
        private sealed class MatchOverride
        {
            public string Key;
            public Dictionary<string, CardDefinition> Cards;
        }

        /// <summary>対戦 override の鍵（無ければ空）。</summary>
        public static string MatchOverrideKey => matchOverride?.Key ?? "";

        /// <summary>対戦 override の枚数（無ければ 0）。</summary>
        public static int MatchOverrideCount => matchOverride?.Cards.Count ?? 0;

        /// <summary>次の 1 試合専用に、id の引き当てを一時的に差し替える。無い id は組み込み表へ落ちる。</summary>
        public static void SetMatchOverride(string key, IEnumerable<CardDefinition> cards)
        {
            // An empty key is refused because ClearMatchOverride(key) relies on matching it.
            if (string.IsNullOrEmpty(key)) throw new ArgumentException("鍵（対戦の id）が空です", nameof(key));
            var map = new Dictionary<string, CardDefinition>();
            // A null sequence produces an override with no cards. It still sets the key, but every
            // id then resolves to the built-in table.
            if (cards != null) foreach (var c in cards)
            {
                // Null cards and cards without an id are skipped silently.
                if (c == null || string.IsNullOrEmpty(c.Id)) continue;
                // Assigning through the indexer instead of calling Add means a later card with the
                // same id replaces an earlier one, so duplicate ids never throw. Example: two
                // definitions with id f_kaen leave only the second.
                map[c.Id] = c;
            }
            // Any previous override is replaced as a whole, never merged.
            matchOverride = new MatchOverride { Key = key, Cards = map };
        }

        /// <summary>上書きを片付ける。鍵が一致する時だけ外す。</summary>
        public static bool ClearMatchOverride(string key)
        {
            // Copying the field to a local keeps the null test and the key comparison on the same
            // object, even if another thread swaps the field in between.
            var cur = matchOverride;
            // A mismatched key leaves the current override in place and returns false, so a clear
            // made with an earlier match's key does not remove a newer match's override.
            if (cur == null || cur.Key != key) return false;
            matchOverride = null;
            return true;
        }

        /// <summary>無条件に外す。</summary>
        public static void ClearMatchOverride() => matchOverride = null;

        /// <summary>
        /// Returns true only when an override exists and holds this exact id; a null id returns
        /// false before the dictionary is touched.
        /// </summary>
        public static bool IsOverridden(string id)
        {
            var cur = matchOverride;
            return cur != null && id != null && cur.Cards.ContainsKey(id);
        }

        /// <summary>
        /// Callers must pass a non-null id, because Dictionary.TryGetValue throws on null; TryGet
        /// checks for null before calling here.
        /// </summary>
        private static bool TryGetOverride(string id, out CardDefinition card)
        {
            card = null;
            var cur = matchOverride;
            // card stays null when there is no override or the override lacks the id.
            return cur != null && cur.Cards.TryGetValue(id, out card);
        }

        /// <summary>
        /// Returns the built-in list in the order the cards were added, ignoring any override.
        /// </summary>
        public static IReadOnlyList<CardDefinition> All => AllCards;
        public static IReadOnlyList<CardDefinition> Permanent
        {
            get
            {
                // The filtered list is built on first access and then cached. The cache stays
                // valid because AllCards is filled only by the static constructor.
                if (permanentCards != null) return permanentCards;
                var list = new List<CardDefinition>();
                // Keeps cards that are released and not limited. Every card added below uses the
                // defaults, released true and limited false, so Permanent and Released currently
                // hold the same cards as All.
                foreach (var card in AllCards) if (card.Released && !card.Limited) list.Add(card);
                permanentCards = list;
                return list;
            }
        }
        public static IReadOnlyList<CardDefinition> Released
        {
            get
            {
                // Cached on first access in the same way as Permanent.
                if (releasedCards != null) return releasedCards;
                var list = new List<CardDefinition>();
                foreach (var card in AllCards) if (card.Released) list.Add(card);
                releasedCards = list;
                return list;
            }
        }

        /// <summary>
        /// A fixed version string exposed as a public constant; this class never reads it.
        /// </summary>
        public const string CatalogVersion = "0f577108b39e";

        /// <summary>
        /// Built-in cards keyed by id, using the default string comparer, which is ordinal and
        /// case-sensitive.
        /// </summary>
        private static readonly Dictionary<string, CardDefinition> ById = new Dictionary<string, CardDefinition>();
        /// <summary>
        /// The same cards in insertion order; All, Released and Permanent expose this order.
        /// </summary>
        private static readonly List<CardDefinition> AllCards = new List<CardDefinition>();
        /// <summary>
        /// Lazy caches for Released and Permanent; each stays null until its property is first
        /// read.
        /// </summary>
        private static List<CardDefinition> releasedCards;
        private static List<CardDefinition> permanentCards;

        static CardDatabase()
        {
            // The static constructor runs before any static member is first used, so the table is
            // complete before any lookup.
            AddGeneratedCards();
        }

        private static void Add(CardDefinition card)
        {
            // Dictionary.Add throws on a duplicate id. A repeated id below would make the static
            // constructor fail, and every later use of the class would then throw
            // TypeInitializationException.
            ById.Add(card.Id, card);
            AllCards.Add(card);
        }

        public static CardDefinition Get(string id)
        {
            // Null is rejected with ArgumentNullException, and an id found in neither the override
            // nor the built-in table is rejected with KeyNotFoundException.
            if (id == null) throw new ArgumentNullException(nameof(id));
            if (!TryGet(id, out var card)) throw new KeyNotFoundException("Unknown card id: " + id);
            return card;
        }

        public static bool TryGet(string id, out CardDefinition card)
        {
            card = null;
            if (id == null) return false;
            // The override wins, so an id present in both tables returns the match's definition.
            if (TryGetOverride(id, out card)) return true;
            return ById.TryGetValue(id, out card);
        }

        /// <summary>対戦の差し替えを見ない、組み込み表だけの引き。</summary>
        public static bool TryGetBuiltIn(string id, out CardDefinition card)
        {
            card = null;
            // Ignores the override even while one is active.
            return id != null && ById.TryGetValue(id, out card);
        }

        /// <summary>
        /// The order of these calls fixes the order of All, Released and Permanent. Each call
        /// passes id, full name, short name, element, role and power, then the named skills, flavor
        /// and rarity. Leaving out rarity gives Rarity.N, as for f_bors, f_ryuu, f_rin, f_ember,
        /// a_seire, a_toudo, a_popo, g_kogarashi, g_fuu and g_kasumi.
        /// </summary>
        private static void AddGeneratedCards()
        {
            // ---- 炎 / アタッカー ----
            Add(new CardDefinition("f_kaen", "焔皇カエン", "カエン", Element.Flame, Role.Attack, 540, placeSkill: new SkillDef(SkillEffect.Damage, 500, 0, SkillCondition.OwnHpHalfOrLess), comboSkill: null, leaderSkill: new LeaderSkillDef(LeaderEffect.ElementPowerUp, 12, Element.Flame), flavor: "灰の玉座に座す炎の王。追い詰められるほど炎は猛る。", rarity: Rarity.SR));
            Add(new CardDefinition("f_akane", "紅刃のアカネ", "アカネ", Element.Flame, Role.Attack, 520, placeSkill: new SkillDef(SkillEffect.DamagePerFlip, 60, 0, SkillCondition.Always), comboSkill: null, leaderSkill: null, flavor: "紅い刃を振るう若き剣士。一太刀ごとに勢いを増す。", rarity: Rarity.R));
            Add(new CardDefinition("f_bors", "爆炎術士ボルス", "ボルス", Element.Flame, Role.Attack, 460, placeSkill: new SkillDef(SkillEffect.Damage, 900, 0, SkillCondition.OnCorner), comboSkill: null, leaderSkill: null, flavor: "盤の隅に陣取り、大爆発を起こす老術士。"));
            // f_garo has no place skill and acts only through its combo skill; f_rin, a_marina,
            // a_toudo, g_sora, g_kogarashi and g_fuu have the same arrangement.
            Add(new CardDefinition("f_garo", "鉄拳ガロ", "ガロ", Element.Flame, Role.Attack, 560, placeSkill: null, comboSkill: new SkillDef(SkillEffect.Damage, 300, 0, SkillCondition.Always), leaderSkill: null, flavor: "仲間と挟み撃ちにするのが得意な拳闘士。", rarity: Rarity.R));
            Add(new CardDefinition("f_ryuu", "炎槍のリュウ", "リュウ", Element.Flame, Role.Attack, 500, placeSkill: new SkillDef(SkillEffect.Damage, 400, 0, SkillCondition.OnEdge), comboSkill: null, leaderSkill: null, flavor: "盤の縁を駆ける槍使い。"));

            // ---- 炎 / ヒーラー ----
            Add(new CardDefinition("f_rin", "灯火の巫女リン", "リン", Element.Flame, Role.Heal, 480, placeSkill: null, comboSkill: new SkillDef(SkillEffect.Heal, 250, 0, SkillCondition.Always), leaderSkill: null, flavor: "小さな灯で仲間の傷を癒す巫女。"));

            // ---- 炎 / サポート ----
            Add(new CardDefinition("f_ember", "火の精エンバ", "エンバ", Element.Flame, Role.Support, 280, placeSkill: new SkillDef(SkillEffect.AttackBuff, 30, 2, SkillCondition.Always), comboSkill: null, leaderSkill: null, flavor: "周りの者の闘志に火をつける精霊。"));
            // The third SkillDef argument is non-zero here. In this table it is non-zero only for
            // Poison and AttackBuff skills, and it is 0 for every other effect.
            Add(new CardDefinition("f_hibana", "火花のヒバナ", "ヒバナ", Element.Flame, Role.Support, 300, placeSkill: new SkillDef(SkillEffect.Poison, 170, 3, SkillCondition.Always), comboSkill: null, leaderSkill: null, flavor: "消えない火の粉をまき散らすいたずら者。", rarity: Rarity.R));

            // ---- 炎 / 追加 ----
            Add(new CardDefinition("f_benika", "緋竜姫ベニカ", "ベニカ", Element.Flame, Role.Attack, 580, placeSkill: new SkillDef(SkillEffect.DamagePerFlip, 45, 0, SkillCondition.Always), comboSkill: null, leaderSkill: new LeaderSkillDef(LeaderEffect.ElementPowerUp, 18, Element.Flame), flavor: "竜の血を継ぐ姫。裏返すほどに竜の炎が燃え広がる。", rarity: Rarity.SSR));
            // A card may carry a place skill, a combo skill and a leader skill in any combination;
            // f_kagerou has both a place and a combo skill but no leader skill.
            Add(new CardDefinition("f_kagerou", "陽炎の舞姫カゲロウ", "カゲロウ", Element.Flame, Role.Support, 380, placeSkill: new SkillDef(SkillEffect.AttackBuff, 28, 3, SkillCondition.Always), comboSkill: new SkillDef(SkillEffect.Poison, 140, 2, SkillCondition.Always), leaderSkill: null, flavor: "揺らめく陽炎の中で舞う踊り子。その舞を見た者は熱に浮かされる。", rarity: Rarity.SSR));
            Add(new CardDefinition("f_baldo", "炎鎧の騎士バルド", "バルド", Element.Flame, Role.Attack, 500, placeSkill: new SkillDef(SkillEffect.Shield, 20, 0, SkillCondition.Always), comboSkill: new SkillDef(SkillEffect.Damage, 150, 0, SkillCondition.Always), leaderSkill: new LeaderSkillDef(LeaderEffect.MaxHpUp, 10, Element.Flame), flavor: "溶岩で鍛えた鎧をまとう騎士。仲間の前に立ち、決して退かない。", rarity: Rarity.SR));
            Add(new CardDefinition("f_koharu", "篝火の祈り手コハル", "コハル", Element.Flame, Role.Heal, 480, placeSkill: new SkillDef(SkillEffect.Drain, 180, 0, SkillCondition.Always), comboSkill: null, leaderSkill: new LeaderSkillDef(LeaderEffect.HealUp, 30, Element.Flame), flavor: "村の篝火を守る祈り手。燃える命を分け合い、仲間をあたためる。", rarity: Rarity.SR));

            // ---- 水 / ヒーラー ----
            Add(new CardDefinition("a_marina", "海鳴りのマリナ", "マリナ", Element.Aqua, Role.Heal, 580, placeSkill: null, comboSkill: new SkillDef(SkillEffect.Heal, 280, 0, SkillCondition.Always), leaderSkill: new LeaderSkillDef(LeaderEffect.MaxHpUp, 18, Element.Flame), flavor: "潮騒とともに歌う海の守り手。", rarity: Rarity.SR));
            Add(new CardDefinition("a_shizuku", "雫の癒し手シズク", "シズク", Element.Aqua, Role.Heal, 580, placeSkill: new SkillDef(SkillEffect.HealPerFlip, 40, 0, SkillCondition.Always), comboSkill: null, leaderSkill: new LeaderSkillDef(LeaderEffect.HealUp, 30, Element.Flame), flavor: "一滴の雫で大樹をよみがえらせると言われる。", rarity: Rarity.SR));

            // ---- 水 / アタッカー ----
            Add(new CardDefinition("a_kai", "潮騎士カイ", "カイ", Element.Aqua, Role.Attack, 510, placeSkill: new SkillDef(SkillEffect.Shield, 40, 0, SkillCondition.Always), comboSkill: null, leaderSkill: null, flavor: "波の盾を構える騎士。", rarity: Rarity.R));
            Add(new CardDefinition("a_yuki", "氷華ユキ", "ユキ", Element.Aqua, Role.Attack, 490, placeSkill: new SkillDef(SkillEffect.Drain, 200, 0, SkillCondition.Always), comboSkill: null, leaderSkill: null, flavor: "触れたものの熱を奪う氷の花。", rarity: Rarity.R));
            Add(new CardDefinition("a_seire", "深淵の歌姫セイレ", "セイレ", Element.Aqua, Role.Attack, 600, placeSkill: new SkillDef(SkillEffect.Damage, 800, 0, SkillCondition.OnCorner), comboSkill: null, leaderSkill: null, flavor: "深い海の底から響く歌声。"));
            Add(new CardDefinition("a_toudo", "大潮のトード", "トード", Element.Aqua, Role.Attack, 540, placeSkill: null, comboSkill: new SkillDef(SkillEffect.Damage, 280, 0, SkillCondition.Always), leaderSkill: null, flavor: "満ち潮とともに現れる大男。"));

            // ---- 水 / サポート ----
            Add(new CardDefinition("a_nami", "波紋術士ナミ", "ナミ", Element.Aqua, Role.Support, 340, placeSkill: new SkillDef(SkillEffect.Damage, 350, 0, SkillCondition.Always), comboSkill: new SkillDef(SkillEffect.Damage, 200, 0, SkillCondition.Always), leaderSkill: null, flavor: "広がる波紋で敵を打つ術士。", rarity: Rarity.R));
            Add(new CardDefinition("a_popo", "泡妖精ポポ", "ポポ", Element.Aqua, Role.Support, 280, placeSkill: new SkillDef(SkillEffect.Poison, 150, 3, SkillCondition.Always), comboSkill: null, leaderSkill: null, flavor: "しびれる泡をふわふわ飛ばす。"));

            // ---- 水 / 追加 ----
            Add(new CardDefinition("a_mio", "蒼潮の女王ミオ", "ミオ", Element.Aqua, Role.Attack, 580, placeSkill: new SkillDef(SkillEffect.Damage, 300, 0, SkillCondition.FlipsAtLeast, 3), comboSkill: null, leaderSkill: new LeaderSkillDef(LeaderEffect.ElementPowerUp, 26, Element.Aqua), flavor: "七つの潮を治める海の女王。満ち潮がそろった時、大波が敵をのみこむ。", rarity: Rarity.SSR));
            Add(new CardDefinition("a_yura", "海月使いユラ", "ユラ", Element.Aqua, Role.Support, 300, placeSkill: new SkillDef(SkillEffect.Poison, 150, 3, SkillCondition.Always), comboSkill: new SkillDef(SkillEffect.Drain, 170, 0, SkillCondition.Always), leaderSkill: null, flavor: "夜の海で海月と暮らす少女。ふわふわ漂いながら、しびれる針で生気を吸う。", rarity: Rarity.SSR));
            Add(new CardDefinition("a_shinju", "真珠の守り手シンジュ", "シンジュ", Element.Aqua, Role.Heal, 520, placeSkill: new SkillDef(SkillEffect.Shield, 25, 0, SkillCondition.Always), comboSkill: new SkillDef(SkillEffect.Heal, 100, 0, SkillCondition.Always), leaderSkill: null, flavor: "大貝に眠る真珠を守る少年。真珠の光は傷を癒し、波を退ける。", rarity: Rarity.SR));
            Add(new CardDefinition("a_fuka", "荒波のフカ", "フカ", Element.Aqua, Role.Attack, 560, placeSkill: new SkillDef(SkillEffect.Damage, 350, 0, SkillCondition.OnEdge), comboSkill: null, leaderSkill: null, flavor: "鮫のフードをかぶった港の暴れん坊。岸辺に追い詰めた獲物は逃さない。", rarity: Rarity.R));

            // ---- 風 / サポート ----
            Add(new CardDefinition("g_sora", "空詠みソラ", "ソラ", Element.Gale, Role.Support, 480, placeSkill: null, comboSkill: new SkillDef(SkillEffect.Damage, 400, 0, SkillCondition.Always), leaderSkill: new LeaderSkillDef(LeaderEffect.ComboUp, 30, Element.Flame), flavor: "風の声を聞き、仲間の連携を導く詠み手。", rarity: Rarity.SR));
            Add(new CardDefinition("g_arashi", "嵐王アラシ", "アラシ", Element.Gale, Role.Attack, 550, placeSkill: new SkillDef(SkillEffect.Damage, 500, 0, SkillCondition.OwnHpHalfOrLess), comboSkill: null, leaderSkill: new LeaderSkillDef(LeaderEffect.ElementPowerUp, 14, Element.Gale), flavor: "嵐を従える王。窮地でこそ真価を発揮する。", rarity: Rarity.SR));

            // ---- 風 / アタッカー ----
            Add(new CardDefinition("g_hayate", "疾風のハヤテ", "ハヤテ", Element.Gale, Role.Attack, 560, placeSkill: new SkillDef(SkillEffect.DamagePerFlip, 80, 0, SkillCondition.Always), comboSkill: null, leaderSkill: null, flavor: "目にも止まらぬ速さの忍び。", rarity: Rarity.R));
            // The FlipsAtLeast condition takes a fifth SkillDef argument, 4 here and 3 for a_mio;
            // no other condition in the table passes one.
            Add(new CardDefinition("g_raiden", "雷鳴ライデン", "ライデ", Element.Gale, Role.Attack, 600, placeSkill: new SkillDef(SkillEffect.Damage, 500, 0, SkillCondition.FlipsAtLeast, 4), comboSkill: null, leaderSkill: null, flavor: "まとめて裏返した時、雷が落ちる。", rarity: Rarity.R));
            Add(new CardDefinition("g_tsubasa", "翼の射手ツバサ", "ツバサ", Element.Gale, Role.Attack, 500, placeSkill: new SkillDef(SkillEffect.Damage, 350, 0, SkillCondition.OnEdge), comboSkill: null, leaderSkill: null, flavor: "空から狙いすます弓使い。", rarity: Rarity.R));
            Add(new CardDefinition("g_kogarashi", "木枯らしコガラシ", "コガラ", Element.Gale, Role.Attack, 480, placeSkill: null, comboSkill: new SkillDef(SkillEffect.Damage, 300, 0, SkillCondition.Always), leaderSkill: null, flavor: "冷たい風で敵を挟み撃つ。"));

            // ---- 風 / ヒーラー ----
            Add(new CardDefinition("g_fuu", "風の子フウ", "フウ", Element.Gale, Role.Heal, 480, placeSkill: null, comboSkill: new SkillDef(SkillEffect.Heal, 230, 0, SkillCondition.Always), leaderSkill: null, flavor: "やさしいそよ風で傷を包む子ども。"));

            // ---- 風 / サポート2 ----
            Add(new CardDefinition("g_kasumi", "霧隠れのカスミ", "カスミ", Element.Gale, Role.Support, 300, placeSkill: new SkillDef(SkillEffect.Shield, 35, 0, SkillCondition.Always), comboSkill: new SkillDef(SkillEffect.Damage, 250, 0, SkillCondition.Always), leaderSkill: null, flavor: "霧にまぎれて攻撃をかわす。"));

            // ---- 風 / 追加 ----
            Add(new CardDefinition("g_tsumuji", "旋風の双剣士ツムジ", "ツムジ", Element.Gale, Role.Attack, 580, placeSkill: new SkillDef(SkillEffect.DamagePerFlip, 60, 0, SkillCondition.Always), comboSkill: new SkillDef(SkillEffect.Damage, 220, 0, SkillCondition.Always), leaderSkill: null, flavor: "二本の刃でつむじ風を起こす旅の剣士。風と仲間を味方に戦場を駆ける。", rarity: Rarity.SSR));
            Add(new CardDefinition("g_haruka", "花嵐の姫ハルカ", "ハルカ", Element.Gale, Role.Heal, 540, placeSkill: new SkillDef(SkillEffect.HealPerFlip, 50, 0, SkillCondition.Always), comboSkill: new SkillDef(SkillEffect.Damage, 300, 0, SkillCondition.Always), leaderSkill: new LeaderSkillDef(LeaderEffect.MaxHpUp, 15, Element.Flame), flavor: "春の嵐とともに花を咲かせる姫。風が運ぶ花びらは仲間を包み、敵を払う。", rarity: Rarity.SSR));
            // g_kazami has the highest power in the table, 680, and is the only card whose place
            // and combo skills both use OnCorner.
            Add(new CardDefinition("g_kazami", "風見の砲手カザミ", "カザミ", Element.Gale, Role.Attack, 680, placeSkill: new SkillDef(SkillEffect.Damage, 700, 0, SkillCondition.OnCorner), comboSkill: new SkillDef(SkillEffect.Damage, 450, 0, SkillCondition.OnCorner), leaderSkill: null, flavor: "見張り台に陣取る砲手。隅の砦に立てば、風の砲が何度でも火を吹く。", rarity: Rarity.SR));
            Add(new CardDefinition("g_tayori", "追い風の旗手タヨリ", "タヨリ", Element.Gale, Role.Support, 380, placeSkill: new SkillDef(SkillEffect.Damage, 420, 0, SkillCondition.Always), comboSkill: new SkillDef(SkillEffect.AttackBuff, 20, 1, SkillCondition.Always), leaderSkill: null, flavor: "旗を掲げて追い風を呼ぶ少女。旗がはためくたび、仲間の一撃が鋭くなる。", rarity: Rarity.SR));
        }
    }

    /// <summary>
    /// Every property is get-only and set once in the constructor, so a definition cannot change
    /// after it is built.
    /// </summary>
    public sealed class CardDefinition
    {
        public string Id { get; }
        public string Name { get; }
        public string ShortName { get; }
        public Element Element { get; }
        public Role Role { get; }
        /// <summary>総合力。</summary>
        public int Power { get; }
        /// <summary>
        /// Each skill slot may be null, meaning the card has no skill of that kind.
        /// </summary>
        public SkillDef PlaceSkill { get; }
        public SkillDef ComboSkill { get; }
        public LeaderSkillDef LeaderSkill { get; }
        public string Flavor { get; }
        /// <summary>レアリティ。</summary>
        public Rarity Rarity { get; }
        /// <summary>リリース済みか。</summary>
        public bool Released { get; }
        /// <summary>限定キャラか（常設のガチャ候補から外す）。</summary>
        public bool Limited { get; }

        /// <summary>
        /// Only id, names, element, role and power are required. Skills default to null, flavor to
        /// empty, rarity to N, and the flags to released and not limited, so a card is in Permanent
        /// unless released or limited is passed. The values are stored as given, without checks.
        /// </summary>
        public CardDefinition(
            string id,
            string name,
            string shortName,
            Element element,
            Role role,
            int power,
            SkillDef placeSkill = null,
            SkillDef comboSkill = null,
            LeaderSkillDef leaderSkill = null,
            string flavor = "",
            Rarity rarity = Rarity.N,
            bool released = true,
            bool limited = false)
        {
            Id = id;
            Name = name;
            ShortName = shortName;
            Element = element;
            Role = role;
            Power = power;
            PlaceSkill = placeSkill;
            ComboSkill = comboSkill;
            LeaderSkill = leaderSkill;
            Flavor = flavor;
            Rarity = rarity;
            Released = released;
            Limited = limited;
        }
    }

    public sealed class DeckDefinition
    {
        /// <summary>
        /// The deck length declared for users of this class.
        /// </summary>
        public const int DeckSize = 16;

        public string Id { get; }
        public string Name { get; }
        public string LeaderId { get; }
        public IReadOnlyList<string> Cards { get; }
        public string Description { get; }

        public DeckDefinition(
            string id,
            string name,
            string leaderId,
            IReadOnlyList<string> cards,
            string description)
        {
            Id = id;
            Name = name;
            LeaderId = leaderId;
            // The caller's list reference is stored directly, so changes the caller makes to that
            // list afterwards are visible through Cards.
            Cards = cards;
            Description = description;
        }

        /// <summary>
        /// LeaderId is resolved on every read through CardDatabase.Get, so the result follows any
        /// active match override, and a null or unknown LeaderId throws.
        /// </summary>
        public CardDefinition Leader => CardDatabase.Get(LeaderId);
    }
}

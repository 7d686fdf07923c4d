/*
 * Holds the guided tutorial as an ordered list of beats. Each beat carries a step number from 1 to
 * 12, a kind, a highlight target, the signal that advances it, and the guide's lines. FirstBeatOf
 * and EndBeatOf find a step's span in that list, and ResumeBeat builds an extra beat for returning
 * players. IsBattleStep marks steps 2–7, which TutorialProgress restarts from StepPlace.
 */
namespace DalneLio.Core;

using System.Collections.Generic;

/// <summary>
/// 灯火の巫女リン（guide f_rin）による手を取ってのチュートリアルの台本。
/// クライアントはここを読むだけで画面の誘導を組み立てます。
/// </summary>
public static class TutorialScript
{
    /// <summary>案内役の guide id。</summary>
    public const string GuideId = "f_rin";

    /// <summary>
    /// TutorialProgress stores these numbers in the profile and compares them numerically, so their
    /// order matters. Outside them, 0 means not started and 99 means Done.
    /// </summary>
    public const int StepTitle = 1;
    public const int StepPlace = 2;
    public const int StepFlip = 3;
    public const int StepSkill = 4;
    public const int StepLongPress = 5;
    public const int StepElement = 6;
    /// <summary>
    /// StepFree ends with a Wait on SignalBattleOver, so the rest of the tutorial battle stays
    /// inside step 7.
    /// </summary>
    public const int StepFree = 7;
    /// <summary>
    /// Skip parks players who have not pulled yet at StepReward, so that NextStep then offers
    /// StepGacha.
    /// </summary>
    public const int StepReward = 8;
    public const int StepGacha = 9;
    /// <summary>
    /// StepAccount is the only step after gacha that a skipped player is still sent to.
    /// </summary>
    public const int StepAccount = 10;
    public const int StepDeck = 11;
    /// <summary>
    /// Completing StepNext makes NextStep return Done.
    /// </summary>
    public const int StepNext = 12;

    /// <summary>
    /// TutorialProgress.Normalize folds values above LastStep, other than Done, into Done.
    /// </summary>
    public const int LastStep = StepNext;

    /// <summary>強調する画面位置（クライアントが矩形を測って引く）</summary>
    public const string TargetTitleStart = "title.start";
    public const string TargetHandCard = "battle.hand";
    public const string TargetCell = "battle.cell";
    public const string TargetEnemyHp = "battle.hp.enemy";
    public const string TargetElement = "battle.element";
    public const string TargetCorner = "battle.corner";
    public const string TargetResultGacha = "result.gacha";
    public const string TargetGachaTen = "gacha.ten";
    public const string TargetGachaBack = "gacha.back";
    public const string TargetTitleDeck = "title.deck";
    public const string TargetDeckAuto = "deck.auto";
    public const string TargetDeckSave = "deck.save";
    public const string TargetDeckBack = "deck.back";
    public const string TargetTitleStory = "title.story";
    public const string TargetStoryStage = "story.stage";
    public const string TargetTitleGacha = "title.gacha";

    /// <summary>台本を次へ進めるシグナル</summary>
    public const string SignalTitleStart = "title.start";
    public const string SignalHandSelected = "battle.hand.selected";
    public const string SignalMoved = "battle.moved";
    public const string SignalMyTurn = "battle.myturn";
    public const string SignalDetailOpened = "battle.detail.opened";
    public const string SignalDetailClosed = "battle.detail.closed";
    public const string SignalBattleOver = "battle.over";
    public const string SignalResultGacha = "result.gacha";
    public const string SignalGachaTen = "gacha.ten";
    public const string SignalGachaDone = "gacha.done";
    public const string SignalGachaBack = "gacha.back";
    public const string SignalTitleDeck = "title.deck";
    public const string SignalDeckAuto = "deck.auto";
    public const string SignalDeckSaved = "deck.saved";
    public const string SignalDeckBack = "deck.back";
    public const string SignalTitleStory = "title.story";
    public const string SignalStoryStage = "story.stage";
    public const string SignalTitleGacha = "title.gacha";

    /// <summary>
    /// Beats play in list order, with each step's beats kept together and steps ascending, which
    /// the span lookups below depend on. Read beats have an empty signal, and Wait beats have no
    /// target or lines.
    /// </summary>
    private static readonly List<TutorialBeat> AllBeats = new()
    {
        new TutorialBeat(StepTitle, TutorialBeatKind.Press, TargetTitleStart, SignalTitleStart,
            Rin("はじめまして、旅の人。わたしは灯火の巫女、リンです。"),
            Rin("黒く染まった紋章を、白い石で元に戻してほしいの。"),
            Rin("さあ、「はじめる」を押してみて！")),

        new TutorialBeat(StepPlace, TutorialBeatKind.Press, TargetHandCard, SignalHandSelected,
            Rin("下に並んでいるのが手札。まず、光っている駒を選んでね。")),
        new TutorialBeat(StepPlace, TutorialBeatKind.Press, TargetCell, SignalMoved,
            Rin("置けるのは光っているマスだけ。ここに置いてみて！")),

        new TutorialBeat(StepFlip, TutorialBeatKind.Read, TargetEnemyHp, "",
            Rin("挟んだ黒い駒は、白に変わったでしょう？"),
            Rin("たくさん挟むほど、相手の HP が大きく減るの。")),
        new TutorialBeat(StepFlip, TutorialBeatKind.Wait, "", SignalMyTurn),

        new TutorialBeat(StepSkill, TutorialBeatKind.Read, "", "",
            Rin("駒には、置いた時に出る「着陣スキル」があるの。"),
            Rin("それと、挟む側になった駒が出す「共鳴スキル」！")),
        new TutorialBeat(StepSkill, TutorialBeatKind.Press, TargetHandCard, SignalHandSelected,
            Rin("この駒を選んでみて。")),
        new TutorialBeat(StepSkill, TutorialBeatKind.Press, TargetCell, SignalMoved,
            Rin("ここに置くと、さっきの駒が挟む側になって共鳴が出るよ！")),

        new TutorialBeat(StepLongPress, TutorialBeatKind.LongPress, TargetHandCard, SignalDetailOpened,
            Rin("手札を長押しすると、そのキャラのくわしい説明が見られるよ。")),
        new TutorialBeat(StepLongPress, TutorialBeatKind.Wait, "", SignalDetailClosed),

        new TutorialBeat(StepElement, TutorialBeatKind.Read, TargetElement, "",
            Rin("駒の色は属性。水は炎に、炎は風に、風は水に強いの。"),
            Rin("強い属性で攻めると、ダメージが少し増えるよ。")),
        new TutorialBeat(StepElement, TutorialBeatKind.Read, TargetCorner, "",
            Rin("それから、四すみのマス。角に置いた駒は挟まれないの。"),
            Rin("ずっと裏返されないから、取れたらとっても強いよ！")),

        new TutorialBeat(StepFree, TutorialBeatKind.Read, "", "",
            Rin("ここからは自分で戦ってみて。相手の HP を 0 にすれば勝ち！")),
        new TutorialBeat(StepFree, TutorialBeatKind.Wait, "", SignalBattleOver),

        new TutorialBeat(StepReward, TutorialBeatKind.Press, TargetResultGacha, SignalResultGacha,
            Rin("おつかれさま！　対戦でコインがもらえたよ。"),
            Rin("コインでガチャが引けるの。行ってみよう！")),

        new TutorialBeat(StepGacha, TutorialBeatKind.Press, TargetGachaTen, SignalGachaTen,
            Rin("「10 回引く」は、SR 以上が 1 枚は必ず出るよ。")),
        new TutorialBeat(StepGacha, TutorialBeatKind.Wait, "", SignalGachaDone),

        new TutorialBeat(StepAccount, TutorialBeatKind.Read, "", "",
            Rin("新しい仲間だね！　大事にしてあげて。"),
            Rin("アカウントを登録すると、お祝いのコインがもらえるよ。"),
            Rin("登録は、あとでタイトルの左上からでもできるからね。")),

        new TutorialBeat(StepDeck, TutorialBeatKind.Press, TargetGachaBack, SignalGachaBack,
            Rin("引いた仲間を、デッキに入れてみよう。一度もどるね。")),
        new TutorialBeat(StepDeck, TutorialBeatKind.Press, TargetTitleDeck, SignalTitleDeck,
            Rin("「デッキ編集」を押してね。")),
        new TutorialBeat(StepDeck, TutorialBeatKind.Press, TargetDeckAuto, SignalDeckAuto,
            Rin("迷ったら「おまかせ」。持っている駒で強く組めるよ。")),
        new TutorialBeat(StepDeck, TutorialBeatKind.Press, TargetDeckSave, SignalDeckSaved,
            Rin("★の駒がリーダー。リーダーの旗印スキルはずっと効くの。"),
            Rin("これでよければ「保存する」！")),
        new TutorialBeat(StepDeck, TutorialBeatKind.Press, TargetDeckBack, SignalDeckBack,
            Rin("できたね！　もどろう。")),

        new TutorialBeat(StepNext, TutorialBeatKind.Press, TargetTitleStory, SignalTitleStory,
            Rin("次のステージへ行こう。「ストーリー」を押してね。")),
        new TutorialBeat(StepNext, TutorialBeatKind.Press, TargetStoryStage, SignalStoryStage,
            Rin("ここから先は、あなたの旅。いっしょにがんばろうね！")),
    };

    /// <summary>
    /// Every scripted line is spoken by GuideId.
    /// </summary>
    private static StoryLine Rin(string text) => new(GuideId, text);

    /// <summary>
    /// Indexes into this list are what FirstBeatOf and EndBeatOf return.
    /// </summary>
    public static IReadOnlyList<TutorialBeat> Beats => AllBeats;

    /// <summary>そのステップの最初の台本位置（無ければ -1）。やり直し時の戻し先に使う</summary>
    public static int FirstBeatOf(int step)
    {
        // Linear scan. For example, StepPlace (2) returns 1, because only the title beat comes
        // before it.
        for (var i = 0; i < AllBeats.Count; i++)
        {
            if (AllBeats[i].Step == step)
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>次のステップへ移る時点で終わっている台本位置（そのステップの最後の要素の次）</summary>
    public static int EndBeatOf(int step)
    {
        // Records one past the last match. For example, StepPlace gives 3 because its beats sit at
        // 1 and 2, and an unknown step gives -1.
        var end = -1;
        for (var i = 0; i < AllBeats.Count; i++)
        {
            if (AllBeats[i].Step == step)
            {
                end = i + 1;
            }
        }
        return end;
    }

    /// <summary>
    /// 再開時の台本。対戦のステップからの再開は「はじめる」から、報酬・ガチャの
    /// ステップからの再開はタイトルの「ガチャ」から続ける。それ以外は null。
    /// </summary>
    public static TutorialBeat ResumeBeat(int nextStep, bool skipped)
    {
        // A battle step gets a beat that sends the player back through the title's start button,
        // keeping nextStep as its step.
        if (IsBattleStep(nextStep))
        {
            // Target constants are passed as the signal here. They match because these strings
            // equal SignalTitleStart and, below, SignalTitleGacha.
            return new TutorialBeat(nextStep, TutorialBeatKind.Press, TargetTitleStart, TargetTitleStart,
                Rin("おかえりなさい！　さっきの続きから戦おう。"),
                Rin("「はじめる」を押してね。"));
        }
        if (nextStep is StepReward or StepGacha)
        {
            // Skipped players get the same gacha prompt, but with no spoken lines.
            if (!skipped)
            {
                return new TutorialBeat(StepGacha, TutorialBeatKind.Press, TargetTitleGacha, TargetTitleGacha,
                    Rin("おかえりなさい！　コインでガチャを引いてみよう。"),
                    Rin("「ガチャ」を押してね。"));
            }
            return new TutorialBeat(StepGacha, TutorialBeatKind.Press, TargetTitleGacha, TargetTitleGacha);
        }
        // Every other step returns null, so callers need to check for it.
        return null;
    }

    /// <summary>対戦はステップ 2〜7</summary>
    public static bool IsBattleStep(int step) => step is >= StepPlace and <= StepFree;
}

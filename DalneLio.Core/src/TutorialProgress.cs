/*
 * Keeps a profile's tutorial position and seen tips consistent. TutorialStep counts up through the
 * TutorialScript steps, and Done (99) means finished. NextStep decides where play resumes,
 * Complete and Skip move the position forward, and Normalize clamps incoming values. Tips are
 * shown only once the tutorial is Done, and only ids in the private _tipLines table are accepted,
 * shown or stored.
 */
namespace DalneLio.Core;

using System;
using System.Collections.Generic;

/// <summary>
/// プロフィールの <c>tutorial_step</c>/<c>tips_seen</c> を読むガード
/// （契約: docs/api.md）。
/// 状態の意味と値の確定はここ一箇所に置く。
/// </summary>
public static class TutorialProgress
{
    /// <summary>完走（または終了）の印。ステップ 0〜12 ではない</summary>
    public const int Done = 99;

    /// <summary>ワンポイント説明の id</summary>
    public const string TipOnline = "online";
    public const string TipExchange = "exchange";
    public const string TipLoginBonus = "login_bonus";
    public const string TipGallery = "gallery";
    public const string TipBoss = "boss";
    public const string TipFirstLoss = "first_loss";

    /// <summary>
    /// Any step below 99 counts as in progress, including 0 and negative values.
    /// </summary>
    public static bool IsActive(PlayerProfile p) => p is not null && p.TutorialStep < Done;

    /// <summary>
    /// 次に進めるステップ。対戦のステップはどこで止まっても最初の対戦ステップから。
    /// 省略済みならガチャ紹介かアカウント案内だけを残す。
    /// </summary>
    public static int NextStep(PlayerProfile p)
    {
        if (p is null || p.TutorialStep >= Done)
        {
            return Done;
        }
        // Negative steps count as 0, so the smallest candidate is step 1.
        var next = Math.Max(0, p.TutorialStep) + 1;
        if (p.TutorialSkipped)
        {
            // After a skip, any position up to the gacha step lands on gacha. For example, step 8
            // gives next 9, returned as is; step 9 gives next 10, the account step; step 10 or
            // later gives Done.
            if (next <= TutorialScript.StepGacha)
            {
                return TutorialScript.StepGacha;
            }
            return next == TutorialScript.StepAccount ? next : Done;
        }
        // Resuming anywhere in steps 2–7 restarts at StepPlace. For example, step 4 gives next 5,
        // which maps to 2, while step 7 gives next 8, the reward step, because 8 is outside the
        // battle range.
        if (TutorialScript.IsBattleStep(next))
        {
            return TutorialScript.StepPlace;
        }
        return next <= TutorialScript.StepNext ? next : Done;
    }

    /// <summary>
    /// その画面を済んだと報告する。戻り値が false は「すでに位置が同じか先」。
    /// </summary>
    public static bool Complete(PlayerProfile p, int step)
    {
        // Steps at or behind the current position are rejected, so repeated or out-of-order
        // reports change nothing.
        if (p is null || step <= p.TutorialStep || p.TutorialStep >= Done)
        {
            return false;
        }
        p.TutorialStep = step;
        // For example, completing step 12 makes NextStep return Done, so the position jumps to 99.
        // With the skip flag set, completing step 10 does the same.
        if (NextStep(p) >= Done)
        {
            // 次に待つ先が無いので完走にする。
            p.TutorialStep = Done;
        }
        return true;
    }

    /// <summary>
    /// チュートリアルを省略する。ガチャをまだ引いていない者はガチャ紹介へ進める。
    /// </summary>
    public static int Skip(PlayerProfile p)
    {
        if (p is null || p.TutorialStep >= Done)
        {
            return Done;
        }
        p.TutorialSkipped = true;
        // Anyone who has already pulled or reached the reward step is marked Done at once. Others
        // are moved to StepReward, so NextStep then sends them to the gacha step.
        if (p.TotalPulls > 0 || p.TutorialStep >= TutorialScript.StepReward)
        {
            p.TutorialStep = Done;
            return Done;
        }
        if (p.TutorialStep < TutorialScript.StepReward)
        {
            p.TutorialStep = TutorialScript.StepReward;
        }
        return TutorialScript.StepGacha;
    }

    /// <summary>
    /// 既存プレイヤー判定（契約: api.md のチュートリアルとヒントの節）。
    /// ストーリーのクリア・ガチャ・デッキ・ログインのどれかがあれば既存とみなす。
    /// </summary>
    public static bool LooksLikeExistingPlayer(PlayerProfile p)
    {
        // The null-conditional counts make a null collection compare as not greater than 0.
        return p is not null
            && (p.StoryCleared?.Count > 0 || p.TotalPulls > 0 || p.Decks?.Count > 0 || p.LoginTotal > 0);
    }

    /// <summary>台帳（<see cref="_tipLines"/>）にある説明の id</summary>
    public static IEnumerable<string> TipIds => _tipLines.Keys;

    /// <summary>ヒントの台詞。台帳に無い id は空</summary>
    public static IReadOnlyList<StoryLine> TipOf(string tipId)
    {
        return tipId is not null && _tipLines.TryGetValue(tipId, out var lines)
            ? lines
            : Array.Empty<StoryLine>();
    }

    public static bool ShouldShowTip(PlayerProfile p, string tipId)
    {
        // tipId ?? "" keeps ContainsKey from throwing on null, and a null TipsSeen means nothing
        // has been seen yet.
        return p is not null && p.TutorialStep >= Done && _tipLines.ContainsKey(tipId ?? "")
            && p.TipsSeen?.Contains(tipId!) != true;
    }

    /// <summary>
    /// 見たことにする。戻り値は変更があったか。
    /// </summary>
    public static bool MarkTip(PlayerProfile p, string tipId)
    {
        if (p is null || !_tipLines.ContainsKey(tipId ?? ""))
        {
            return false;
        }
        // The list is created on first use, so a null TipsSeen is accepted on input.
        p.TipsSeen ??= new List<string>();
        if (p.TipsSeen.Contains(tipId!))
        {
            return false;
        }
        p.TipsSeen.Add(tipId!);
        return true;
    }

    /// <summary>
    /// 受け取った状態を整える。範囲外のステップは未開始/終了へ寄せ、
    /// 既存プレイヤーの 0 は終了にし、見たヒントは台帳にある重複なしの最大 32 件に絞る。
    /// </summary>
    public static void Normalize(PlayerProfile p)
    {
        // Steps are clamped: negatives become 0, and 13–98 or anything above 99 becomes Done.
        if (p.TutorialStep < 0)
        {
            p.TutorialStep = 0;
        }
        if (p.TutorialStep > TutorialScript.LastStep && p.TutorialStep != Done)
        {
            p.TutorialStep = Done;
        }
        // A step of 0 after clamping, on a profile with prior play, is treated as finished, so
        // existing players bypass the tutorial.
        if (p.TutorialStep == 0 && LooksLikeExistingPlayer(p))
        {
            p.TutorialStep = Done;
        }
        var tips = new List<string>();
        // Keeps known ids in first-seen order, drops duplicates and unknown ids, and stops adding
        // at MaxTips.
        foreach (var id in p.TipsSeen ?? new List<string>())
        {
            if (_tipLines.ContainsKey(id ?? "") && !tips.Contains(id) && tips.Count < MaxTips)
            {
                tips.Add(id);
            }
        }
        p.TipsSeen = tips;
    }

    /// <summary>tips_seen の上限（契約: api.md）</summary>
    public const int MaxTips = 32;

    /// <summary>
    /// ヒントの台帳本文。
    /// </summary>
    private static readonly Dictionary<string, StoryLine[]> _tipLines = new()
    {
        { TipOnline, new[]
        {
            new StoryLine(TutorialScript.GuideId, "ここでは、ほかの旅人と戦えるよ。"),
            new StoryLine(TutorialScript.GuideId, "オンライン対戦には、アカウントの登録が要るの。"),
        } },
        { TipExchange, new[]
        {
            new StoryLine(TutorialScript.GuideId, "かけらを集めると、ここで持っていない仲間と交換できるよ。"),
        } },
        {
            TipLoginBonus,
            new[]
            {
                new StoryLine(TutorialScript.GuideId, "毎日来てくれたら、おくりものがあるよ。"),
                new StoryLine(TutorialScript.GuideId, "日付は朝の 4 時に切り替わるの。"),
            }
        },
        { TipGallery, new[]
        {
            new StoryLine(TutorialScript.GuideId, "集めた仲間の決めポーズが、ここで見られるよ。"),
        } },
        { TipBoss, new[]
        {
            new StoryLine(TutorialScript.GuideId, "ボスは強いよ。相手に強い属性でデッキを組んでみて。"),
        } },
        {
            TipFirstLoss,
            new[]
            {
                new StoryLine(TutorialScript.GuideId, "負けても大丈夫。デッキを組み直してみよう。"),
                new StoryLine(TutorialScript.GuideId, "CPU の強さを下げるのも手だよ。"),
            }
        },
    };
}

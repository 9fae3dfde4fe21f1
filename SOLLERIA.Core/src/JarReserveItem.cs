using System.Collections.Generic;

namespace SOLLERIA.Core;

/// <summary>罐的存量快照：一项 = 一组礼物。
/// <see cref="Count"/> = 组合内礼物个数；<see cref="CoinsPerGift"/> = 每个抖币价，
/// 组合总抖币 = Count×CoinsPerGift（重建统计「总花费」用——必须用这个字段而不是再除）。</summary>
public sealed record JarReserveItem(
    string GiftId, string GiftName, long Count, long FirstDrop, int Scale = 0,
    IReadOnlyList<long>? SeparateDrops = null, long? CoinsPerGift = null);

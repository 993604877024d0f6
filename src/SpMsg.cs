/*
 * Byte-backed enum naming nine stand message kinds: summon, attacks, taunts, state.
 */
using UnityEngine;

namespace StarPlatinumMod;

/// <summary>Сетевые сообщения стенда.</summary>
public enum SpMsg : byte
{
    Summon, Dismiss, PunchR, PunchL, BarrageStart, BarrageStop, TimeStopStart, Taunt, RequestState
}

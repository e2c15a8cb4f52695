/*
 * Tracks inn drinking and the drunkenness it causes. Purchase counts each drink against a
 * recent-drink timer. Once the count passes an endurance threshold, it adds a timed effect.
 * Advance moves time forward and winds down the counters. For each effect, it applies the
 * attribute shift after a delay and reverses it on expiry. All attribute changes go through
 * ApplyAttributeCoefficients.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.Foundation.RpgSystems;

namespace TesArenaRemake.Foundation.GameStart;

public static class ArenaIntoxicationRuntimeV01
{
    /// <summary>
    /// Index i pairs with AttributePercentCoefficients[i], so both lists must keep the same order.
    /// </summary>
    private static readonly string[] AttributeIds=["Strength","Intelligence","Willpower","Agility","Speed","Endurance","Personality","Luck"];

    public static bool Purchase(ArenaGlobalRpgStateV01 state,IReadOnlyList<byte>currentMenu,byte selectedDrinkId)
    {
        ArgumentNullException.ThrowIfNull(state);ArenaOriginalInnDrinkAuthorityV01.RequireMenu(currentMenu);
        if(!currentMenu.Contains(selectedDrinkId))throw new InvalidOperationException("INN_DRINK_NOT_IN_CURRENT_MENU");
        state.Intoxication.RecentDrinkTimerMinutes=ArenaOriginalInnDrinkAuthorityV01.DrinkCounterMinutes;
        state.Intoxication.RecentDrinkCount=(byte)(state.Intoxication.RecentDrinkCount+1);
        // Threshold example: encoded Endurance 60 gives 5 (60/12) for race 0 but 2 (60/25)
        // otherwise, and the drink that pushes the count past it starts an effect.
        int raceDivisor=state.RaceId==0?12:25;
        int endurance=state.AttributesEncoded.GetValueOrDefault("Endurance")/raceDivisor;
        if(state.Intoxication.RecentDrinkCount<=endurance)return false;
        // Strength is the base price of the menu entry at position endurance, or of drink 0 when
        // that position is past the end of the menu.
        byte basePrice=ArenaOriginalInnDrinkAuthorityV01.RequireBasePrice(endurance<currentMenu.Count?currentMenu[endurance]:(byte)0);
        // A MinutesUntilPrimary of 1 makes the attribute shift land on the next Advance with
        // positive minutes, and race 0 gets the longer duration.
        state.Intoxication.ActiveEffects.Add(new ArenaIntoxicationEffectV01{InstanceId="DRUNK:"+(++state.Intoxication.EffectSequence),SourceDrinkOriginalId=selectedDrinkId,Strength=basePrice,RemainingMinutes=state.RaceId==0?ArenaOriginalInnDrinkAuthorityV01.BretonEffectMinutes:ArenaOriginalInnDrinkAuthorityV01.OrdinaryEffectMinutes,MinutesUntilPrimary=1});
        return true;
    }
    public static void Advance(ArenaGlobalRpgStateV01 state,int elapsedMinutes)
    {
        if(elapsedMinutes<0)throw new ArgumentOutOfRangeException(nameof(elapsedMinutes));if(elapsedMinutes==0)return;
        AdvanceCounters(state.Intoxication,elapsedMinutes);
        // A snapshot is iterated because expired effects are removed from the live list inside the
        // loop.
        foreach(var effect in state.Intoxication.ActiveEffects.ToArray())
        {
            // Capping the step at the remaining duration keeps RemainingMinutes from going below
            // zero, so the check below catches every expiry.
            int step=Math.Min(elapsedMinutes,effect.RemainingMinutes);
            if(!effect.PrimaryApplied)
            {
                effect.MinutesUntilPrimary=Math.Max(0,effect.MinutesUntilPrimary-step);
                if(effect.MinutesUntilPrimary==0){ApplyAttributeCoefficients(state,effect.Strength);effect.PrimaryApplied=true;}
            }
            effect.RemainingMinutes-=step;
            if(effect.RemainingMinutes==0)
            {
                if(effect.PrimaryApplied)ApplyAttributeCoefficients(state,-effect.Strength);
                state.Intoxication.ActiveEffects.Remove(effect);
            }
        }
    }
    private static void AdvanceCounters(ArenaIntoxicationStateV01 state,int elapsedMinutes)
    {
        // After timer+count+1 minutes both counters are zero, so the loop stops there. Trace:
        // timer 60 and count 2 over 10 minutes give timer 50 and count 0, because the count also
        // drops every minute.
        int decrementSteps=Math.Min(elapsedMinutes,state.RecentDrinkTimerMinutes+state.RecentDrinkCount+1);
        for(int step=0;step<decrementSteps;step++)
        {
            if(state.RecentDrinkTimerMinutes>0)
            {
                state.RecentDrinkTimerMinutes--;
                // When the timer runs out, the count loses one extra drink on top of the
                // per-minute drop below.
                if(state.RecentDrinkTimerMinutes==0&&state.RecentDrinkCount>0)state.RecentDrinkCount--;
            }
            if(state.RecentDrinkCount>0)state.RecentDrinkCount--;
        }
    }
    private static void ApplyAttributeCoefficients(ArenaGlobalRpgStateV01 state,int signedStrength)
    {
        for(int index=0;index<AttributeIds.Length;index++)
        {
            string id=AttributeIds[index];
            int delta=ArenaOriginalInnDrinkAuthorityV01.AttributePercentCoefficients[index]*signedStrength;
            int encodedDelta=ArenaGlobalRpgMathV01.PercentToEncodedSigned(delta);
            // The clamp keeps the sum in 0..255, so the checked cast cannot throw.
            state.AttributesEncoded[id]=checked((byte)Math.Clamp(state.AttributesEncoded.GetValueOrDefault(id)+encodedDelta,0,255));
        }
        ArenaMagicRuntimeV01.RefreshDerivedFromEffectiveAttributes(state);
    }
}

/*
 * Links power exchanger components to batch records, keyed by the pool array and the component id.
 * The pool key is weak, so a replaced pool takes its entries with it. Multiplier reads the pool
 * from the thread-static Context, which must be set to the pool being processed; otherwise it
 * returns 1.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace QuavaVex.HoneyIShrunkTheFactory
{
    internal static class ExchangerBindings
    {
        private static ConditionalWeakTable<PowerExchangerComponent[], Dictionary<int,BatchState>> bindings =
            new ConditionalWeakTable<PowerExchangerComponent[], Dictionary<int,BatchState>>();
        [ThreadStatic] internal static PowerExchangerComponent[] Context;
        internal static void Bind(PowerExchangerComponent[] pool,int id,BatchState state)
        {
            var dict=bindings.GetOrCreateValue(pool); BatchState old; if(!dict.TryGetValue(id,out old)||!ReferenceEquals(old,state))dict[id]=state;
        }
        internal static void Remove(PowerExchangerComponent[] pool,int id){ Dictionary<int,BatchState> dict; if(pool!=null&&bindings.TryGetValue(pool,out dict))dict.Remove(id); }
        internal static int Multiplier(ref PowerExchangerComponent machine)
        {
            Dictionary<int,BatchState> dict; BatchState state;
            // The entity check keeps a reused component id from inheriting another machine's
            // multiplier.
            return Context!=null && machine.id>0 && bindings.TryGetValue(Context,out dict) && dict.TryGetValue(machine.id,out state) && state.Entity==machine.entityId ? state.Active : 1;
        }
        internal static void Clear(){ bindings=new ConditionalWeakTable<PowerExchangerComponent[], Dictionary<int,BatchState>>(); Context=null; }
    }
}

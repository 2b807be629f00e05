/*
 * Supplies instance info by invoking the caller's delegate on every call, so each fetch, such as
 * the factory's ten-second refresh, gets a fresh value.
 */
using System;

namespace ZaldaLor.Synchronizer.Analytics
{
    public class InstanceInfoProvider: IInstanceInfoProvider
    {
        private readonly Func<InstanceInfo> instanceInfoFactory;

        public InstanceInfoProvider(Func<InstanceInfo> instanceInfoFactory)
        {
            this.instanceInfoFactory = instanceInfoFactory;
        }

        public InstanceInfo GetInstanceInfo() => instanceInfoFactory.Invoke();
    }
}

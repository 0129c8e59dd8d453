/*
 * Plugin entry point the host creates with its application object; it forwards the action list,
 * menu id, broker setup and disposal to one Handling instance, which does all the work.
 */
using System;
using System.Collections.Generic;
using Velveren.Interface;

namespace RenteVo.HoverInspector
{
    public sealed class HoverInspectorPlugin : IRengaPlugin, IDisposable, IBrokerClient
    {
        private readonly Handling _handling;

        public List<RengaAction> Actions
        {
            get => _handling.Actions;
            set => _handling.Actions = value;
        }

        public byte MenuId => _handling.MenuId;

        public HoverInspectorPlugin(object parameter)
        {
            _handling = new Handling(parameter);
        }

        public void InitBrokerClient(IMessageBroker broker) => _handling.InitBrokerClient(broker);

        public void Dispose() => _handling.Dispose();
    }
}

/*
 * Implements the plugin and broker-client interfaces by forwarding actions, menu id, broker setup
 * and disposal to one Handling instance built from the constructor parameter.
 */
using Velveren.Interface;
using System;
using System.Collections.Generic;
using Velveren.Common;

namespace RenteVo.ViewportOverlay;
public sealed class ViewportOverlayPlugin : IRengaPlugin, IDisposable, IBrokerClient
{
    private readonly Handling _handling;

    public List<RengaAction> Actions { get => _handling.Actions; set => _handling.Actions = value; }
    public byte MenuId => _handling.MenuId;

    public ViewportOverlayPlugin(object parameter)
    {
        _handling = new Handling(parameter);
    }

    public void InitBrokerClient(IMessageBroker broker)
    {
        _handling.InitBrokerClient(broker);
    }

    public void Dispose()
    {
        _handling.Dispose();
    }
}

/*
 * Holds the current electronic-queue dynamic context and exposes its changes as an observable;
 * ForceNotify takes no arguments and returns nothing.
 */
using System;
using Plugin.App.Models.ElectronicQueue;

namespace Plugin.App.Services;

/// <summary>
/// Сервис контекста электронной очереди.
/// </summary>
public interface IEqContextService
{
    ElectronicQueueDynamicContext DynamicContext { get; }

    IObservable<ElectronicQueueDynamicContext> DynamicContextChanged { get; }

    void ForceNotify();
}

// The host's part, to try the plug-in: an in-memory iikoFront (a host terminal that is the main terminal of its
// group, a restaurant) creates the plug-in, then plays one command a line from standard input (see README.md).
// A guest-screen device and the loyalty plug-in's GetClientTags are played here too.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Plugin.App;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using TerminalService.Sdk;
using TerminalService.Sdk.Models.Terminals;

// A single InMemoryHost serves as both PluginContext.Operations and PluginContext.Notifications;
// both are set before the plug-in is constructed below.
var host = new InMemoryHost();
PluginContext.Operations = host;
PluginContext.Notifications = host;

// Playback state keyed by order number, kitchen order number, client name and client id; entries
// last the whole session, so repeated commands reuse them.
var orders = new Dictionary<int, Order>();
var kitchenOrders = new Dictionary<int, KitchenOrder>();
var clients = new Dictionary<string, Client>();
var clientTags = new Dictionary<Guid, string[]>();
// Answers the loyalty plug-in's GetClientTags call: it reads a JSON client Guid and returns a JSON
// array of that client's tags, or [] if the tags command set none.
host.AddExternalOperation("GuestScreenLoyalty", "GetClientTags",
    json => JsonConvert.SerializeObject(clientTags.TryGetValue(JsonConvert.DeserializeObject<Guid>(json), out var tags) ? tags : []));
using var device = new TerminalServiceClient(Guid.NewGuid(), "guest-screen-app");

// Creates a client the first time a name is used and passes it to the host once; later calls
// return the same instance.
Client GetClient(string name)
{
    if (!clients.TryGetValue(name, out var client))
    {
        host.SetClient(clients[name] = client = new Client { Name = name });
    }

    return client;
}

using (new GuestScreenPlugin())
{
    Console.WriteLine("[iikoFront] plugins menu: " + string.Join(", ", host.Buttons.Select((x, i) => $"{i + 1}. {x.Caption}")));
    string line;
    while ((line = Console.ReadLine()) != null)
    {
        // The line is split into at most three words, so the third keeps any spaces that follow
        // it; rest is everything after the first word, e.g. "task gs_x {}" gives rest "gs_x {}".
        var words = line.Split([' '], 3, StringSplitOptions.RemoveEmptyEntries);
        var rest = line.Trim().Split([' '], 2).ElementAtOrDefault(1);
        // A blank line yields no words, so FirstOrDefault returns null and no case matches.
        switch (words.FirstOrDefault())
        {
            case "order":
                var number = int.Parse(words[1]);
                if (!orders.TryGetValue(number, out var order))
                {
                    orders[number] = order = new Order { Number = number, OriginName = "iikoFront" };
                }

                // Customers are replaced on each command: the named client, or none when the third
                // word is absent.
                order.CustomerIds = words.Length > 2 ? [GetClient(words[2]).Id] : [];
                host.SetOrder(order);
                Thread.Sleep(1200);
                break;
            case "kitchen":
                number = int.Parse(words[1]);
                if (!kitchenOrders.TryGetValue(number, out var kitchenOrder))
                {
                    // Created once per number, linked to the order with the same number if one
                    // exists (otherwise Guid.Empty), with two items.
                    kitchenOrders[number] = kitchenOrder = new KitchenOrder
                    {
                        Number = number,
                        BaseOrderId = orders.TryGetValue(number, out order) ? order.Id : Guid.Empty,
                        Items = [new KitchenOrderItem(), new KitchenOrderItem()]
                    };
                }

                foreach (KitchenOrderItem item in kitchenOrder.Items)
                {
                    // Every item gets the status named by the third word, matched
                    // case-insensitively; an unknown name makes Enum.Parse throw.
                    item.ProcessingStatus = (KitchenOrderItemProcessingStatus)Enum.Parse(typeof(KitchenOrderItemProcessingStatus), words[2], true);
                }

                host.SetKitchenOrder(kitchenOrder);
                Thread.Sleep(400);
                break;
            case "tags":
                // For example, "tags c1 vip,new" stores [vip, new] under client c1's id for
                // GetClientTags.
                clientTags[GetClient(words[1]).Id] = words[2].Split(',');
                break;
            case "loyalty":
                var answer = host.TryGetExternalOperation("GuestScreenLoyalty", "UpdateContext")(rest);
                Console.WriteLine("[loyalty] UpdateContext answered: " + answer);
                Thread.Sleep(200);
                break;
            case "task":
                // The form is "task <method> [json]": the optional JSON becomes the payload, sent
                // as one task under the plug-in's ComponentKey with an empty TerminalFilter.
                var method = rest.Split([' '], 2);
                var payload = method.Length > 1 ? JToken.Parse(method[1]) : null;
                device.BulkCreateTaskAsync(GuestScreenPlugin.ComponentKey, new TerminalFilter(),
                    [new TerminalTaskBody<object> { Method = method[0], Payload = payload }]).Wait();
                Thread.Sleep(200);
                break;
            case "button":
                // Buttons are numbered from 1, as in the menu; a third word "admin" passes true.
                host.PressButton(int.Parse(words[1]) - 1, words.ElementAtOrDefault(2) == "admin");
                break;
            case not null:
                Console.WriteLine("unknown command: " + words[0]);
                break;
        }
    }
}

// Plays Unity's part for the example, and no more: it creates UnityCommunicationManager and calls
// Update() once a frame, while a DataContext loads, edits and saves the site's players.
using System;
using System.Linq;
using System.Threading;
using Zentanex.Unity.Communication.Client;
using Zentanex.Unity.Communication.Client.DataClient;

public static class Program
{
    private static void Print(string title, DataEntitySet players)
    {
        Console.WriteLine(title + ":");
        foreach (DataEntity player in players.Entities)
            Console.WriteLine("  {0} {1} score {2}", player["Id"], player["Name"], player["Score"]);
    }

    public static int Main(string[] args)
    {
        var manager = UnityCommunicationManager.CreateInstance();
        // args[0] is required. Started without an argument, Main throws before any frame runs.
        DataContext context = manager.CreateDataContext(args[0]);
        DataEntitySet players = null;
        DataEntity added = null;
        bool finished = false;
        // An error from any step ends the frame loop as well.
        context.Error += (sender, e) =>
        {
            Console.WriteLine("DataContext.Error: " + e.Message);
            finished = true;
        };
        // The steps are chained through callbacks. First the schema loads, then the players with
        // Score over 15 ordered by Id, then a second LoadAsync with no query, then the edits and
        // SaveChanges. Each step is started from the callback of the one before.
        context.SchemaLoadCompleted += (sender, e) =>
        {
            players = context.Tables["Players"];
            players.LoadAsync(() =>
            {
                Print("Players scoring over 15", players);
                players.LoadAsync(() =>
                {
                    Print("All players", players);
                    added = players.NewEntity();
                    added["Id"] = 4;
                    added["Name"] = "dan";
                    added["Score"] = 40;
                    added["Active"] = true;
                    added["Rating"] = 4.5;
                    players.Add(added);
                    DataEntity ann = players.Entities.First(p => (string)p["Name"] == "ann");
                    // Score is cast to int, so this line throws if the loaded value is of another
                    // type.
                    ann["Score"] = (int)ann["Score"] + 1;
                    players.Entities.First(p => (string)p["Name"] == "bob").Delete();
                    context.SaveChanges();
                    Console.WriteLine("SaveChanges: added dan, raised ann's score, deleted bob");
                });
            }, new DataQuery().GreaterThan("Score", 15).OrderBy("Id"));
        };

        // The loop gives up after 60 * 60 = 3600 frames. With the 16 ms sleep below, that is at
        // least about 58 seconds.
        for (int frame = 0; !finished; frame++)
        {
            if (frame > 60 * 60)
            {
                Console.WriteLine("No answer from the data service.");
                return 1;
            }
            // The end of SaveChanges is found by polling: once the added entity's state turns
            // Unchanged, added is reset. That way the reload starts only once, and its callback
            // ends the loop.
            if (added != null && added.State == EntityState.Unchanged)
            {
                added = null;
                players.LoadAsync(() =>
                {
                    Print("Players after SaveChanges", players);
                    finished = true;
                });
            }
            manager.Update();
            Thread.Sleep(16);
        }
        return 0;
    }
}

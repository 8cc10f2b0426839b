// Stand-in for Google's servers: the example Drive data that `GoogleStandIn.exe seed` writes.
using System.Text;

namespace GoogleStandIn
{
    public static partial class SampleDomain
    {
        /// <summary>
        /// alice@: Projects/Plans with a Google document, a PDF in Projects, a note in no folder, a
        /// spreadsheet bob@ shares with her; the shared drive "Sales Team" (alice organizer, bob writer).
        /// </summary>
        static partial void SeedDrive()
        {
            string alice = "alice@" + Domain, bob = "bob@" + Domain;
            string projects = DriveStore.CreateFolder(alice, "Projects");
            string plans = DriveStore.CreateFolder(alice, "Plans", projects);
            DriveStore.CreateGoogleFile(alice, "Meeting Notes", DriveStore.Document, "Meeting notes\nAgenda: quarterly plan", plans);
            DriveStore.CreateFile(alice, "Price List.pdf", "application/pdf", DriveExport.MakePdf(new[] { "Price list", "Widget 10.00" }), projects);
            DriveStore.CreateFile(alice, "Loose Note.txt", "text/plain", Encoding.UTF8.GetBytes("A note in no folder."), DriveStore.NoFolder);
            string budget = DriveStore.CreateGoogleFile(bob, "Team Budget", DriveStore.Spreadsheet, "Item\tCost\nTravel\t1200", null);
            DriveStore.Share(budget, alice);

            string sales = DriveStore.CreateSharedDrive("Sales Team", alice);
            DriveStore.AddMember(sales, bob, "writer");
            string contracts = DriveStore.CreateFolder(alice, "Contracts", sales);
            DriveStore.CreateGoogleFile(alice, "Sales Plan", DriveStore.Document, "Sales plan\nGrow by ten percent", sales);
            DriveStore.CreateFile(bob, "Standard Terms.pdf", "application/pdf", DriveExport.MakePdf(new[] { "Standard terms" }), contracts);
        }
    }
}

// Does the host's part: an MrUser through the library's own constructor, signed in with the user
// name and password of the command line, then one call of each kind on the given item, file key
// and server name, and the end of the session.
using System;
using Amazon.DynamoDBv2.DocumentModel;
using Newtonsoft.Json.Linq;

internal static unsafe class Example
{
    private static int Main(string[] args)
    {
        if (args.Length != 5)
        {
            Console.Error.WriteLine("uso: Example.exe usuario clave itemJson claveArchivos servidor");
            return 2;
        }
        MrUser* user = Module1.ConstructMrUser((MrUser*)Module1.@new((uint)sizeof(MrUser)));
        try
        {
            if (!Module1.Login(user, args[0], args[1]))
            {
                Console.WriteLine("Inicio de sesión rechazado: " + Module1.GetData(user, "LastError", ""));
                return 1;
            }
            foreach (string name in new[] { "Empresa", "Version", "DispId", "ServerUrl", "IsLoginOk", "IsServer" })
            {
                Console.WriteLine(name + ": " + Module1.GetData(user, name, ""));
            }
            JObject item = JObject.Parse(args[2]);
            string pk = (string)item["pk"], sk = (string)item["sk"];
            Console.WriteLine("PutItem: " + Module1.PutItem(user, args[2]));
            Console.WriteLine("GetItem: " + Module1.GetItem(user, pk, sk));
            Console.WriteLine("QueryItems: " + Module1.QueryItems(user, (int)QueryOperator.BeginsWith, pk, sk.Substring(0, 1), null));
            Console.WriteLine("ListFiles: " + Module1.ListFiles(user, args[3]));
            Console.WriteLine("ServerList: " + Module1.GetServerList(user));
            Console.WriteLine("SasToken: " + Module1.GetSasToken(user, args[4], "api"));
            PCIdentifier id;
            Console.WriteLine("MachineId: " + Module1.GetMachineId(&id));
            return 0;
        }
        finally
        {
            Module1.DestroyMrUser(user);
            Module1.delete(user, (uint)sizeof(MrUser));
        }
    }
}

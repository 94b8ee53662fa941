// Заглушка сервера лицензий и обновлений PelvaLix (stand-in for the licensing and update server).
// Запуск: dotnet PrivavexServer.dll <порт> <папка с latest.json и установщиком>
namespace PrivavexServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2 || !int.TryParse(args[0], out var port))
            {
                Console.Error.WriteLine("usage: PrivavexServer <port> <folder>");
                return 2;
            }
            using var server = new StandInServer(port, args[1]);
            Console.WriteLine("PrivavexServer: http://127.0.0.1:" + port + "/ (licence requests: 403; updates from " + Path.GetFullPath(args[1]) + ")");
            Console.WriteLine("Ctrl+C stops it.");
            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
            stop.Wait();
            return 0;
        }
    }
}

// Starts the Elasticsearch stand-in: dotnet run --project stubs/Elasticsearch -- --urls http://127.0.0.1:9200
namespace GALREVAN.Stubs.Elasticsearch
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            ElasticsearchStandIn.Build(args).Run();
        }
    }
}

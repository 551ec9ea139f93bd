namespace EldeVex.Core.Networking.Endpoints;

/// <summary>Заголовок ключа идемпотентности: повтор запроса с тем же ключом сервер не применит дважды.</summary>
internal static class Idempotency
{
    public static Dictionary<string, string> Header(string key) => new() { ["Idempotency-Key"] = key };
}

namespace Prilatix.WebApi.File.Json
{
}

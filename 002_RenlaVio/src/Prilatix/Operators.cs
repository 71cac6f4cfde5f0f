namespace Prilatix
{

}

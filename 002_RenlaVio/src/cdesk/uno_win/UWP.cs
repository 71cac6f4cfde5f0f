namespace cdesk.uno_win
{
}

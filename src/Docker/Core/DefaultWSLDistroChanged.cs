namespace Docker.Core
{
    public struct DefaultWSLDistroChanged
    {
    }
}

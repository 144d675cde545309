// Stand-in for the game's main assembly: the piece a player has selected to build or plant.
public partial class Player
{
    public Piece m_selectedPiece;
    public Piece GetSelectedPiece() => m_selectedPiece;
}

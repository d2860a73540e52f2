-- Stand-in for the in-game Forever Scout add-on, which is not part of these sources: it records
-- nothing, it only declares the table the game saves to SavedVariables\ForeverScout.lua.
ForeverScoutDB = ForeverScoutDB or {}

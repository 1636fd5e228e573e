<?php
// Stand-in for the station's Scheduler script IntegratorDocumentExport.php: the export of the
// station's own documents is not part of this program, so it does nothing.

<?php
// Sample data folder: only the presence of this file counts.

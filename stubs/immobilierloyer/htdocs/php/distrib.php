<?php
// Sample distributor of the data folder.
$distrib = "JLB";

<?php
// Stand-in for the station's Scheduler script GetIntegrator.php: prints the station parameters
// as key=value lines, the FTP host and the web service pointing at this machine. Each value
// can be set by an environment variable of the same name in upper case with ELROLOR_ before it.
$p = array(
    'customer_code' => 'KLIENT1',
    'webservice_url' => 'http://127.0.0.1:8080',
    'ftp_host' => '127.0.0.1',
    'ftp_port' => '2121',
    'ftp_user' => 'elrolor',
    'ftp_password' => 'elrolor',
    'stock' => 'MAG1',
    'stock_ex' => '',
);
foreach ($p as $k => $v) {
    $e = getenv('ELROLOR_' . strtoupper($k));
    echo $k . '=' . ($e !== false ? $e : $v) . "\n";
}

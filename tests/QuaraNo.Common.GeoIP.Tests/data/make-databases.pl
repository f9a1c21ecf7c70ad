#!/usr/bin/perl
# Writes the two tiny test databases: perl make-databases.pl (Debian: libmaxmind-db-writer-perl)
use strict;
use warnings;
use MaxMind::DB::Writer::Tree;

my %types = (
    country => 'map', city => 'map', location => 'map', names => 'map',
    iso_code => 'utf8_string', en => 'utf8_string', latitude => 'double', longitude => 'double',
);
my %networks = (
    '81.2.69.0/24' => ['GB', 'United Kingdom', 'London', 51.5142, -0.0931],
    '2001:db8::/32' => ['SE', 'Sweden', 'Stockholm', 59.3294, 18.0686],
);
for my $edition ('City', 'Country') {
    my $tree = MaxMind::DB::Writer::Tree->new(
        ip_version => 6,
        record_size => 24,
        remove_reserved_networks => 0,
        database_type => "GeoLite2-$edition",
        languages => ['en'],
        description => { en => "GeoLite2 $edition test database" },
        map_key_type_callback => sub { $types{ $_[0] } },
    );
    while (my ($network, $v) = each %networks) {
        my %record = (country => { iso_code => $v->[0], names => { en => $v->[1] } });
        if ($edition eq 'City') {
            $record{city} = { names => { en => $v->[2] } };
            $record{location} = { latitude => $v->[3], longitude => $v->[4] };
        }
        $tree->insert_network($network, \%record);
    }
    open my $fh, '>:raw', "GeoLite2-$edition.mmdb" or die $!;
    $tree->write_tree($fh);
}
